// Stand-in for the panel's SDK (ModuleShared): running tasks, written from their callers in this repository.
namespace ModuleShared;

public enum TaskState { Ready, Completed, Failed, Aborting, Aborted, Killed }

public class TaskStateChangedEventArgs(TaskState oldState, TaskState newState) : EventArgs
{
    public TaskState OldState { get; } = oldState;
    public TaskState NewState { get; } = newState;
}

public interface IRunningTasksManager
{
    RunningTask CreateTask(string name, string description, bool abortable = false);
}

/// <summary>Keeps the tasks and raises TaskChanged when one is created or changes name, progress or state.</summary>
public class RunningTasksManager : IRunningTasksManager
{
    public List<RunningTask> Tasks { get; } = new();
    public event EventHandler<RunningTask> TaskChanged;

    public RunningTask CreateTask(string name, string description, bool abortable = false)
    {
        var task = new RunningTask(this, name, description, abortable);
        lock (Tasks) { Tasks.Add(task); }
        task.Changed();
        return task;
    }

    internal void OnChanged(RunningTask task) => TaskChanged?.Invoke(this, task);
}

/// <summary>A task shown to the user, with progress and an end state. It stays Ready until it is ended.</summary>
public class RunningTask
{
    private readonly RunningTasksManager manager;
    private string name;
    private int progress;

    internal RunningTask(RunningTasksManager manager, string name, string description, bool abortable)
    {
        this.manager = manager;
        this.name = name;
        Description = description;
        Abortable = abortable;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get => name; set { name = value; Changed(); } }
    public string Description { get; }
    public bool Abortable { get; }
    public bool FastDismiss { get; set; }
    public bool IsIndeterminate { get; set; } = true;
    public string Speed { get; set; }
    public int ProgressPercent { get => progress; set { if (progress == value) return; progress = value; Changed(); } }
    public TaskState State { get; private set; }
    public string Reason { get; private set; }

    public event EventHandler<TaskStateChangedEventArgs> StateChanged;

    public void End(TaskState state, string reason = null)
    {
        var old = State;
        State = state;
        Reason = reason;
        StateChanged?.Invoke(this, new(old, state));
        Changed();
    }

    /// <summary>Runs the work; an exception ends the task as failed.</summary>
    public async Task RunAsync(Func<RunningTask, Task> work)
    {
        try { await work(this); }
        catch (Exception e) { End(TaskState.Failed, e.Message); }
    }

    internal void Changed() => manager.OnChanged(this);
}
