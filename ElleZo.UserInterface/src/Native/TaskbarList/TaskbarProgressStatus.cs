namespace ElleZo.Shared.Native.TaskbarList
{
    /// <summary>
    /// The taskbar button's progress states (the values of TBPFLAG).
    /// </summary>
    public enum TaskbarProgressStatus
    {
        NoProgress = 0,
        Indeterminate = 0x1,
        Normal = 0x2,
        Paused = 0x8,
    }
}
