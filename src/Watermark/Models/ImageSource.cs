/*
 * Describes a single file or a folder as an image source and reports its last write time, item
 * count and list of files to process. Each member branches on ImageSourceType. A missing path
 * gives null, zero or an empty list, and any other enum value throws ArgumentOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Watermark.Lib;

namespace Watermark.Models
{
  [System.Reflection.Obfuscation(Exclude = true)]
  public class ImageSource
  {
    public ImageSource()
    {}

    public ImageSource(ImageSourceType sType, string location)
    {
      ImageSourceType = sType;
      SourceLocation = location;
    }

    public ImageSourceType ImageSourceType { get; set; }

    public string SourceLocation { get; set; }

    public DateTime? LastModified
    {
      get
      {
        switch (ImageSourceType)
        {
          case ImageSourceType.File:
            if (SourceLocation.IsFileAvailable()) return File.GetLastWriteTime(SourceLocation);
            break;

          case ImageSourceType.Folder:
            if (Directory.Exists(SourceLocation)) return Directory.GetLastWriteTime(SourceLocation);
            break;

          default:
            throw new ArgumentOutOfRangeException();
        }

        return null;
      }
    }

    public int NumberOfItems
    {
      get
      {
        switch (ImageSourceType)
        {
          case ImageSourceType.File:
            // A File source counts as one item without checking that the file exists.
            return 1;

          case ImageSourceType.Folder:
            // Counts every file in all subfolders with no extension filter, so the count can be
            // larger than what GetProcessList returns.
            if (Directory.Exists(SourceLocation))
              return Directory.GetFiles(SourceLocation, "*", SearchOption.AllDirectories).Length;
            break;

          default:
            throw new ArgumentOutOfRangeException();
        }

        return 0;
      }
    }

    public IEnumerable<string> GetProcessList(IEnumerable<string> supportedFileExtensions)
    {
      var rtn = new List<string>();
      switch (ImageSourceType)
      {
        case ImageSourceType.File:
          if (SourceLocation.IsFileAvailable())
            rtn.Add(SourceLocation);
          break;

        case ImageSourceType.Folder:
          if (Directory.Exists(SourceLocation)) rtn.AddRange(Directory.GetFiles(SourceLocation, "*.*", SearchOption.AllDirectories));
          break;

        default:
          throw new ArgumentOutOfRangeException();
      }

      // Keeps only paths ending in one of the given extensions, ignoring case, so "a.JPG" matches
      // ".jpg". An empty extension list removes every path.
      rtn.RemoveAll(f => !supportedFileExtensions.Any(e => f.EndsWith(e, StringComparison.InvariantCultureIgnoreCase)));

      return rtn;
    }
  }
}
