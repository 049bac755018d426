/*
 * A task taking and returning untyped objects, with their expected types exposed.
 */
using System;
using System.Threading.Tasks;

namespace PriteTor.SelsaVan.CalleZa.Revit.Models
{
    public interface IRevitTask
    {
        Type InputType { get; }
        Type OutputType { get; }
        Task<object> ExecuteAsync( object data);
    }
}
