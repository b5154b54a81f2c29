namespace Updater.Enums
{
    public enum Language
    {
        Russian,
        English,
        German
    }
}
