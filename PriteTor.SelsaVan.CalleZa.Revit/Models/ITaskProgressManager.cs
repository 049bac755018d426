/*
 * Creates tracked tasks and moves them through start, progress, cancel and completion by id,
 * returning the updated progress.
 */
using PriteTor.SelsaVan.CalleZa.Revit.Events;

namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    public interface ITaskProgressManager
    {
        TaskProgress CreateTask(string name, bool isProgressTracked);
        TaskProgress UpdateTaskProgress(string id, double progressPercentage);
        TaskProgress StartTask(string id);
        TaskProgress CancelTask(string id);
        TaskProgress CompleteTask(string id);
    }
}
