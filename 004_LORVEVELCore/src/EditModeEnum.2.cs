namespace LORVEVEL.Core
{
    public enum EditModeEnum
    {
        edit, view, cancel
    }
}
