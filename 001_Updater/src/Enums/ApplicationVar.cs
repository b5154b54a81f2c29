namespace Updater.Enums
{
    public enum ApplicationVar
    {
        Undifined,
        FutureBI,
        FutureCap,
        Revit
    }
}
