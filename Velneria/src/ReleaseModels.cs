/*
 * Immutable records for the files of a release package and its build totals.
 */
namespace Velneria;
public sealed record ReleaseEntry(string Path,long Size,bool Included,string Reason);
public sealed record ReleaseResult(string Version,int Files,long Bytes,string FilesZip,string ActivateZip,string PlayerConfig,string HostingZip,int NewFiles=0,long NewBytes=0,bool Full=true);
