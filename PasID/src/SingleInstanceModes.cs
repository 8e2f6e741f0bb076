/*
 * Declares a plain enum with two modes: NotInited and ForEveryUser.
 */
namespace PasID
{
    public enum SingleInstanceModes
    {
        NotInited,
        ForEveryUser
    }
}
