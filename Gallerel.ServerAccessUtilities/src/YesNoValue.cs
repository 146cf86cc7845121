/*
 * Two-valued enum, where No is 0 and Yes is 1.
 */
namespace Gallerel.ServerAccessUtilities
{
    public enum YesNoValue
    {
        No,
        Yes
    }
}
