/*
 * Choices for how often core-file update checks run.
 */
namespace RenviNor.obviVik.Bootstrapper
{
    public enum CoreFileUpdateCheckType
    {
        Now,
        EveryHour,
        Daily
    }
}
