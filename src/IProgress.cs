namespace MLNSetup
{
    /// <summary>
    /// Receives progress from Core.DoInstall and Core.DoUninstall; it is called on their thread.
    /// </summary>
    internal interface IProgress
    {
        void Init(long total, int count);
        void Step(long done, string rel);
        void Message(string text);
    }
}
