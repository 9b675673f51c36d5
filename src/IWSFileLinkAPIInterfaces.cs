/*
 * Declares the COM-facing contracts for file linking: a handler with two write methods, an
 * IDispatch event interface with three events, and .NET delegates with the same three signatures.
 * It also declares a preference scope enum, a settings interface of string and boolean properties,
 * and a configuration interface that exposes those settings and loads or saves them. The fixed
 * Guid and DispId values are the identity COM clients bind to, so changing them breaks existing
 * callers.
 */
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
    /// Late-bound COM callers invoke members by these DispId numbers, so renumbering breaks them
    /// even if names stay the same.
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

    [DispId(1)]
    void FileWriteStarted();

    [DispId(2)]
    void FileWriteCompleted(ref string[] FileList);

    [DispId(3)]
    void FileWriteError(Int32 ErrorID, string Msg, ref bool Handled);

  }

  /// <summary>
  /// These three delegates match the event interface methods one for one and are hidden from COM.
  /// </summary>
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
  public delegate void _InternalOnFileWriteCompletedRemote(ref string[] FileList);
  [ComVisible(false)]
  [EditorBrowsable(EditorBrowsableState.Never)]
  public delegate void _InternalOnFileWriteErrorRemote(Int32 ErrorID, string Msg, ref bool Handled);

  [Guid("DEEB4478-2AF0-41c9-B336-D5EC28753800")]
  [ComVisible(true)]
  public enum PreferenceType
  {
    /// <summary>
    /// Members take implicit values, Global = 0 and CurrentUser = 1; COM clients pass these
    /// integers, so inserting a member earlier would shift them.
    /// </summary>
    Global,
    CurrentUser,
  };

  /// <summary>
  /// Settings interface
  /// </summary>
  [Guid("5E1F3BEA-232F-4df9-8EF5-4EAB76350553")]
  [ComVisible(true)]
  [EditorBrowsable(EditorBrowsableState.Never)]
  public interface IPreferences
  {

    [DispId(1)]
    String EXTFileExtension
    {
      get;
      set;
    }

    [DispId(2)]
    Boolean EXTInterpAdded
    {
      get;
      set;
    }

    [DispId(3)]
    Boolean EXTTestRecorded
    {
      get;
      set;
    }

    [DispId(4)]
    Boolean EXTTestUpdated
    {
      get;
      set;
    }

    [DispId(5)]
    String FileOutputDirectory
    {
      get;
      set;
    }

    [DispId(6)]
    String FileOutputPattern
    {
      get;
      set;
    }

    [DispId(7)]
    String FileOutputDateFormat
    {
      get;
      set;
    }

    [DispId(8)]
    String FileOutputDelimiter
    {
      get;
      set;
    }

    [DispId(9)]
    Boolean TFLInterpAdded
    {
      get;
      set;
    }

    [DispId(10)]
    Boolean TFLTestRecorded
    {
      get;
      set;
    }

    [DispId(11)]
    Boolean TFLTestUpdated
    {
      get;
      set;
    }

    [DispId(12)]
    Boolean XMLInterpAdded
    {
      get;
      set;
    }

    [DispId(13)]
    Boolean XMLTestRecorded
    {
      get;
      set;
    }

    [DispId(14)]
    Boolean XMLTestUpdated
    {
      get;
      set;
    }

    /// <summary>
    /// Seq stays on the .NET interface but is excluded from COM, so COM clients see only DispIds 1
    /// to 14.
    /// </summary>
    [ComVisible(false)]
    int Seq
    {
      get;
      set;
    }

  }

  [Guid("4ABC6340-8344-4bb0-B068-4E6EA8781BF4")]
  [ComVisible(true)]
  [EditorBrowsable(EditorBrowsableState.Never)]
  public interface IConfiguration
  {

    [DispId(1)]
    IPreferences Preferences
    {
      get;
      set;
    }

    [DispId(2)]
    void LoadPreferences();

    [DispId(3)]
    void SavePreferences(PreferenceType PreferenceType);

    [DispId(4)]
    void LoadPreferencesByType(PreferenceType PreferenceType);
  }
}
