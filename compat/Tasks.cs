using System.Threading.Tasks;

namespace System;

/// <summary>Task.IsCompletedSuccessfully of .NET Core; net48 and Polyfill lack it.</summary>
public static class TaskCompat
{
    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
