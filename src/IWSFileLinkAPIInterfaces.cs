using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace RenbeTor.IWS.FileLink {
  /// <summary>
  /// Class Handler interface.
  /// </summary>
  [Guid("A409CCBF-ADF2-4487-A17E-B4F03C36D07B")]
  [ComVisible(true)]
  [EditorBrowsable(EditorBrowsableState.Never)]
  public interface IMDWClassHandler {

    /// <summary>
    /// Dispatch IDs are what late-bound COM clients call by, so renumbering or reusing one breaks
    /// existing callers.
    /// </summary>
    [DispId(1)]
    void WriteSelectedFiles();

    [DispId(2)]
    void WriteSelectedFilesEx(string Test);

  }

  /// <summary>
  /// Class Handler events
  /// </summary>
  [Guid("46D49A88-C7EB-4153-8FFE-D60E76CFE1A7")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  [ComVisible(true)]
  [EditorBrowsable(EditorBrowsableState.Never)]
  public interface IMDWClassHandlerEvents {

    /// <summary>
    /// Dispatch ID 1 is FileWriteStarted here; sinks match events by this number, not by name.
    /// </summary>
    [DispId(1)]
    void FileWriteStarted();

    /// <summary>
    /// FileList is by reference, so a sink can replace the array the caller sees.
    /// </summary>
    [DispId(2)]
    void FileWriteCompleted(ref string[] FileList);

    /// <summary>
    /// A sink sets Handled to true to report that it has dealt with the error.
    /// </summary>
    [DispId(3)]
    void FileWriteError(Int32 ErrorID, string Msg, ref bool Handled);

  }

  [ComVisible(false)]
  public delegate void OnFileWriteStarted();
  [ComVisible(false)]
  public delegate void OnFileWriteCompleted(ref string[] FileList);
  [ComVisible(false)]
  public delegate void OnFileWriteError(Int32 ErrorID, string Msg, ref bool Handled);
  [ComVisible(false)]
  [EditorBrowsable(EditorBrowsableState.Never)]
  public delegate void _InternalOnFileWriteStartedRemote();
  [ComVisible(false)]
  [EditorBrowsable(EditorBrowsableState.Never)]
  public delegate void _InternalOnFileWriteCompletedRemote(string[] FileList);
  [ComVisible(false)]
  [EditorBrowsable(EditorBrowsableState.Never)]
  public delegate void _InternalOnFileWriteErrorRemote(Int32 ErrorID, string Msg, ref bool Handled);

}
