// Stand-in for the Windows Task Scheduler (Microsoft.Win32.TaskScheduler), a host this OS lacks:
// a registered task is recorded as one line "name|time|command|folder" in the file that
// TASK_SCHEDULER_FILE names (default: task_scheduler.txt in the temp folder), and removed on delete.
namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        public void Dispose() { }
    }

    public class TaskFolder
    {
        static string file => Environment.GetEnvironmentVariable("TASK_SCHEDULER_FILE") ?? Path.Combine(Path.GetTempPath(), "task_scheduler.txt");

        static List<string> others(string name) =>
            (File.Exists(file) ? File.ReadAllLines(file) : new string[0]).Where(l => !l.StartsWith(name + "|")).ToList();

        /// <summary>
        /// Arguments, the description and any trigger after the first are dropped, and nothing is
        /// returned, where the library returns the registered Task.
        /// </summary>
        public void RegisterTaskDefinition(string name, TaskDefinition definition)
        {
            List<string> lines = others(name);
            foreach (ExecAction action in definition.Actions)
                lines.Add(string.Join("|", name, definition.Triggers.FirstOrDefault()?.StartBoundary.ToString("s"), action.Path, action.WorkingDirectory));
            File.WriteAllLines(file, lines);
        }

        /// <summary>
        /// exceptionOnNotExists is ignored, so a missing task never throws, where the library
        /// throws when that flag is true.
        /// </summary>
        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            List<string> lines = others(name);
            if (File.Exists(file))
                File.WriteAllLines(file, lines);
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class Trigger
    {
        public DateTime StartBoundary { get; set; }
    }

    public class TimeTrigger : Trigger
    {
        public TimeTrigger(DateTime startBoundary) { StartBoundary = startBoundary; }
    }

    public class ExecAction
    {
        public string Path { get; }
        public string Arguments { get; }
        public string WorkingDirectory { get; }

        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }
    }
}
