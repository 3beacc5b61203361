/*
 * Names three editing states, edit, view and cancel, numbered 0 to 2.
 */
namespace LORVEVEL.Core
{
    public enum EditModeEnum
    {
        edit,
        view,
        cancel
    }
}
