namespace ShatteredMindsTrainer
{
    /// <summary>
    /// Busy is shown while a check or switch runs.
    /// </summary>
    public enum Mode { On, Off, Error, Busy }

    /// <summary>
    /// What the window shows. For On and Off the counts and Scope make up the detail line;
    /// otherwise Detail does.
    /// </summary>
    public sealed class Inspection
    {
        public Mode Mode;
        public string Message, Detail, Scope;
        public int Cg, CgTotal, Scenes, SceneTotal;
        public bool Running;
    }

    /// <summary>
    /// Called by the window on a background thread.
    /// </summary>
    public interface IBackend
    {
        Inspection Inspect(string path);
        Inspection Switch(string path, bool enable);
    }
}
