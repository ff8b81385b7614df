/*
 * Adds an extension method that appends each item of a string sequence to an ObservableCollection,
 * one Add call per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Bedrock_Log_Viewer
{
  internal static class Extensions
  {
    public static void AddRange(this ObservableCollection<string> coll, IEnumerable<string> items)
    {
      foreach (var i in items)
        coll.Add(i);
    }
  }
}
