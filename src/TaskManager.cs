namespace Core
{
    /// <summary>
    /// Held by App.TaskManager for the lifetime of the app.
    /// </summary>
    public class TaskManager
    {
    }
}
