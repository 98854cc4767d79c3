// Stand-in for Inventor's own interop types (its type library, Autodesk.Inventor.Interop), which
// the add-in uses but does not declare. Inventor is a host program that can't be had here, so these
// are plain declarations with only the members the add-in calls, compiled into the add-in as embedded
// interop types would be. They carry none of Inventor's GUIDs or DispIds: a build for a real Inventor
// takes these types from Inventor's type library instead.
using System.Runtime.InteropServices;

namespace Inventor
{
    /// <summary>
    /// What kind of object an Inventor object is. The add-in only passes it through the Type
    /// properties, so no value of Inventor's is named here.
    /// </summary>
    public enum ObjectTypeEnum
    {
    }

    /// <summary>
    /// A document open in Inventor. A document never saved has no full file name yet.
    /// </summary>
    public interface _Document
    {
        string FullFileName { get; }

        string DisplayName { get; }
    }

    /// <summary>
    /// The extra context an event hands its handlers; the add-in never reads it.
    /// </summary>
    public interface NameValueMap
    {
    }

    /// <summary>
    /// The application's events. Each is raised twice, before and after, with the timing passed
    /// to the handler.
    /// </summary>
    public interface ApplicationEvents
    {
        event ApplicationEventsSink_OnActivateDocumentEventHandler OnActivateDocument;

        event ApplicationEventsSink_OnSaveDocumentEventHandler OnSaveDocument;

        event ApplicationEventsSink_OnCloseDocumentEventHandler OnCloseDocument;
    }
}
