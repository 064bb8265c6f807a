using System;
using System.IO;
using XPlatformServer;
using XPlatformShared;
using XPlatformShared.Protocols;
using XPlatformWindowsShared.IO;

/// <summary>
/// Object definition for the 'Upload Object'.
/// This object example shows a mechanism for uploading very large files.
/// </summary>
public class UploadObject : ObjectImplementationBase
{
    /// <summary>
    /// This is the main ID the client will invoke the object by.
    /// </summary>
    public const string OBJECT_ID = "445C610DABC748F8A24EFACC3A3B358D";

    /// <summary>
    /// Used for debug output to the server console window.
    /// </summary>
    private const string OBJECT_NAME = "Upload Object";
    
    /// <summary>
    /// Describes the purpose of this object.  Mostly used for debug output to the server console window.
    /// </summary>
    private const string OBJECT_DESC = "Implements a client-side file uploader.";
    
    /// <summary>
    /// The object constructor.
    /// </summary>
    public UploadObject() : base(OBJECT_ID, OBJECT_NAME, OBJECT_DESC) { }

    /// <summary>
    /// Method is invoked when the server starts.
    /// </summary>
    /// <param name="logger"></param>
    public override void Initialize(Logger logger)
    {
        base.Initialize(logger);
    }
    
    /// <summary>
    /// We have no use for this stream after we are done so we will simply delete it.
    /// </summary>
    /// <param name="session"></param>
    /// <param name="commandId"></param>
    /// <param name="fi"></param>
    /// <param name="userCommand"></param>
    /// <param name="fileName"></param>
    public override void OnStreamUploaded(SessionBase session, ushort commandId, FileInfo fi, uint userCommand, string fileName)
    {
        Console.WriteLine($"Stream upload comlete.  TempFN: {fi.FullName}");
        // The uploaded temporary file is deleted at once; this object keeps nothing it receives.
        fi.Delete();
    }
}
