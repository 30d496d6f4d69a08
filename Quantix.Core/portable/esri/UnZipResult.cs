/*
 * Per-package tally that UnZip fills: entry counts, copied count, destination folder and conf.xml
 * path, which stays empty when none is found. Result is set true only when every file copied.
 */
namespace com.ixberel.portable.esri
{
  public class UnZipResult
  {
    public UnZipResult(string sourcePath, string destPath)
    {
      SourceDirectories = 0;
      SourceFiles = 0;
      CopiedFiles = 0;
      SourcePath = sourcePath;
      DestPath = destPath;
      PathOfConfigFile = "";
      Result = false;
    }

    public int SourceFiles { get; set; }

    public int SourceDirectories { get; set; }

    public int CopiedFiles { get; set; }

    public string SourcePath { get; private set; }

    public string DestPath { get; private set; }

    public string PathOfConfigFile { get; set; }

    public bool Result { get; set; }

  }
}
