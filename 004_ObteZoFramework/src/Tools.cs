using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml;

namespace ObteZo.Framework
{
   /// <summary>
   /// Provides static utility functions, for example, serializing objects and handling paths.
   /// </summary>
   public static class Tools
   {
      /// <summary>
      /// Add value in list to dictionary
      /// </summary>
      /// <typeparam name="T">Type of values stored in dictionary and list</typeparam>
      /// <param name="xiKey"> key</param>
      /// <param name="xiList"> list of values</param>
      /// <param name="xiCollection"> dictionary with list of foreign key names keyed on foreign key name</param>
      public static void AddToCollection<T>(T xiKey, IList<T> xiList, IDictionary<T, IList<T>> xiCollection)
      {
         if(xiCollection.ContainsKey(xiKey))
         {
            foreach(T item in xiList)
            {
               xiCollection[xiKey].Add(item);
            }
         }
         else
         {
            // The list is copied so that later additions for this key do not change the caller's
            // list. Duplicate values are kept, not merged.
            IList<T> tmp = new List<T>(xiList);
            xiCollection.Add(xiKey, tmp);
         }
      }

      // the below private class needed to serialize the KeyValue pair
      [DataContract]
      private class KvpWrapper<K, V>
      {
         public KvpWrapper(K xiKey, V xiValue)
         {
            Key = xiKey;
            Value = xiValue;
         }
         [DataMember]
         public K Key;
         [DataMember]
         public V Value;
      }

      /// <summary>
      /// Helper method to serialize object and return file containing the serialized object
      /// </summary>
      /// <typeparam name="T">Type of serialized T</typeparam>
      /// <param name="xiObject">the object to serialize</param>
      /// <param name="xiTmpPath"> path to save serialized objects to</param>
      /// <returns>Path to serialized object</returns>
      public static string SerializeObject<T>(T xiObject, string xiTmpPath)
      {
         string fileName = string.Empty;
         if(!Directory.Exists(xiTmpPath))
         {
            Directory.CreateDirectory(xiTmpPath);
         }
         // ToUpper applies to the whole formatted name, so the extension is upper-cased as well,
         // giving a name such as "3F2504E0-4F89-11D3-9A0C-0305E82C3301.XML".
         fileName = Path.Combine(xiTmpPath, string.Format("{0}.xml", Guid.NewGuid()).ToString().ToUpper());
         using(FileStream stream = new FileStream(fileName, FileMode.Create))
         {
            DataContractSerializer formatter = new DataContractSerializer(typeof(T), null, int.MaxValue, false, false, null);
            formatter.WriteObject(stream, xiObject);
            stream.Flush();
         }
         return fileName;
      }

      /// <summary>
      /// Helper method to deserialize object recovered as a file in the RestoreFolder
      /// </summary>
      /// <typeparam name="T">Type of object to serialize</typeparam>
      /// <param name="xiFileName">the file contains the serialized object</param>
      /// <returns>desserialized object</returns>
      ///  remarks: File will be deleted when deserialized.
      public static T DeserializeObject<T>(string xiFileName)
      {
         // A null, empty or missing file name returns default(T) and touches nothing on disk.
         T result = default(T);
         if(!string.IsNullOrEmpty(xiFileName) && File.Exists(xiFileName))
         {
            // FileShare.Delete is required because the file is deleted in the finally block below
            // while this stream still has it open. Without it, the delete would fail on Windows
            // and the file would be left behind.
            using(FileStream stream = new FileStream(xiFileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
               try
               {
                  using(XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(stream, XmlDictionaryReaderQuotas.Max))
                  {
                     // These settings match the ones in SerializeObject (unlimited item count, no
                     // object-reference preservation), so any graph written there can be read
                     // back.
                     DataContractSerializer formatter = new DataContractSerializer(typeof(T), null, int.MaxValue, false, false, null);
                     // Passing true makes ReadObject check that the root element matches the data
                     // contract of T.
                     result = (T) formatter.ReadObject(reader, true);
                  }
               }
               finally
               {
                  // always delete the temp file
                  DeleteFile(xiFileName);
               }
            }
         }
         return result;
      }

      /// <summary>
      /// Helper method to serialize object to Binary and return file containing the serialized object
      /// </summary>
      /// <typeparam name="T">Type of serialized T</typeparam>
      /// <param name="xiObject">the object to serialize</param>
      /// <param name="xiPath"> path to save serialized objects to</param>
      /// <returns>Path to save serialized object</returns>
      public static string SerializeObjectBinary<T>(T xiObject, string xiPath)
      {
         if(!Directory.Exists(xiPath))
         {
            Directory.CreateDirectory(xiPath);
         }
         // The "B" format wraps the GUID in braces, giving a name such as
         // "{3f2504e0-4f89-11d3-9a0c-0305e82c3301}.dat".
         string fileName = Path.Combine(xiPath, string.Format("{0}.dat", Guid.NewGuid().ToString("B")));
         try
         {
            Stream stream = File.Create(fileName);
            try
            {
               BinaryFormatter serializer = new BinaryFormatter();
               serializer.Serialize(stream, xiObject);
            }
            finally
            {
               if(stream != null)
               {
                  stream.Dispose();
               }
            }
         }
         catch
         {
            // An empty string is the failure signal, so callers must test for it. A failure to
            // create the directory is outside this try and still throws.
            fileName = string.Empty;
         }
         return fileName;
      }

      /// <summary>
      /// Helper method to deserialize object recovered as a file in the path
      /// </summary>
      /// <typeparam name="T">Type of object</typeparam>
      /// <param name="xiFileName">the file contains the serialized object</param>
      /// <returns>desserialized object</returns>
      /// remarks: File will be deleted when deserialized.
      public static T DeserializeObjectBinary<T>(string xiFileName)
      {
         try
         {
            T result = default(T);

            if(System.IO.File.Exists(xiFileName))
            {
               using(Stream stream = System.IO.File.OpenRead(xiFileName))
               {
                  BinaryFormatter deserializer = new BinaryFormatter();
                  result = (T) deserializer.Deserialize(stream);
               }
            }

            // A missing file yields default(T). The file is deleted in the finally block even when
            // deserialization throws.
            return result;
         }
         finally
         {
            // always delete the temp file
            DeleteFile(xiFileName);
         }
      }

      /// <summary>
      /// Helperfunction to convert the UNC path to a local path
      /// </summary>
      /// <param name="xiUncPath">the valid UNC path</param>
      public static string UncToLocalPath(string xiUncPath)
      {
         string localPath = string.Empty;
         if(!string.IsNullOrEmpty(xiUncPath))
         {
            string temp = xiUncPath.Trim();
            if(!string.IsNullOrEmpty(temp))
            {
               //need trailing '\' on drive letter to make it work
               if(temp[temp.Length - 1] == ':')
               {
                  // Appending a backslash turns a bare drive such as "C:" into "C:\" so that Uri
                  // treats it as a local path.
                  temp += '\\';
               }

               try
               {
                  Uri inPath = new Uri(temp);
                  if(inPath.IsUnc)
                  {
                     // Uri doesn't use the correct directory separator for UNC paths
                     // contains 2 segments at least if it is a UNC path
                     if(inPath.Segments.Length > 1)
                     {
                        // first should be pointing to localPath
                        int index = 1;

                        //if the drive portion contains a $ and not a :, replace it
                        if(inPath.Segments[index].Length > 1 && inPath.Segments[index][1] == '$')
                        {
                           // Segments[0] is always "/", so index 1 is the share. For
                           // "\\server\c$\dir\a.txt" the segments are "/", "c$/", "dir/", "a.txt",
                           // which produces "c:/dir/a.txt" and then "c:\dir\a.txt". A UNC path
                           // whose share has no '$' in second position returns an empty string.
                           localPath = inPath.Segments[index++].Replace('$', ':');
                           while(index < inPath.Segments.Length)
                           {
                              localPath += inPath.Segments[index++];
                           }
                           localPath = localPath.Replace('/', '\\');
                        }
                     }
                  }
                  else
                  {
                     localPath = inPath.LocalPath;
                  }
               }
               catch
               {
                  // not an acceptable URI
               }
            }
         }
         try
         {
            // This decodes escapes left in the path; for example, "%20" becomes a space. An empty
            // path stays empty.
            localPath = Uri.UnescapeDataString(localPath);
         }
         catch(Exception e)
         {
            // If unescaping fails, the error is logged and the escaped path is returned unchanged.
            Singleton<Logger>.Instance.LogException(e, string.Format("Unable unescape Url {0}.", localPath));
         }
         return localPath;
      }

      /// <summary>
      /// This will delete the contents of the directory and wait for the delete to
      /// complete
      /// </summary>
      /// <param name="xiDirectory">the directory to purge</param>
      public static void PurgeDirectory(string xiDirectory)
      {
         if(Directory.Exists(xiDirectory))
         {
            FileSystemWatcher watcher = null;
            try
            {
               // This will delete force sync the directory delete call
               using(AutoResetEvent syncRoot = new AutoResetEvent(false))
               {
                  try
                  {
                     // The watcher is placed on the directory that is being removed, so its
                     // Deleted event tells the wait below that removal has progressed.
                     watcher = new FileSystemWatcher(xiDirectory);
                     watcher.Deleted += (xiSource, xiEventArgs) =>
                     {
                        try
                        {
                           // The event can fire after the wait has finished and the AutoResetEvent
                           // has been disposed, which is why ObjectDisposedException is caught.
                           syncRoot.Set(); // signal delete
                        }
                        catch(ObjectDisposedException)
                        {
                           // a deletion reported after the wait has ended
                        }
                     };
                     watcher.EnableRaisingEvents = true;
                  }
                  catch
                  {
                     // if fail don't worry we tried
                     syncRoot.Set();
                     // The event is already set here, so the WaitOne below returns at once instead
                     // of blocking for the full timeout.
                     if(watcher != null)
                     {
                        watcher.Dispose();
                        watcher = null;
                     }
                  }

                  if(Directory.Exists(xiDirectory))
                  {
                     Directory.Delete(xiDirectory, true);
                     // The wait ends at the first Deleted notification or after 10 seconds,
                     // whichever comes first. Every exception is swallowed, so the caller is not
                     // told whether the directory is gone.
                     syncRoot.WaitOne(TimeSpan.FromSeconds(10)); // wait for it to be deleted
                  }
               }
            }
            catch
            {
               // don't let this fail our resolver
            }
            finally
            {
               if(watcher != null)
               {
                  watcher.Dispose();
               }
            }
         }
      }

      /// <summary>
      /// Delete a temp file if it exists
      /// </summary>
      /// <param name="xiPath"> the file to delete</param>
      public static void DeleteFile(string xiPath)
      {
         if(File.Exists(xiPath))
         {
            File.Delete(xiPath);
         }
      }

      /// <summary>
      /// check to see if xiPath can be used for a backup destination
      /// </summary>
      /// <param name="xiPath">path to check</param>
      /// <returns>true if path is valid for backup file save</returns>
      public static bool IsPathValidForSaveToDisk(string xiPath)
      {
         bool valid = false;
         try
         {
            // A relative path or a null path makes Uri throw, and either one is reported as
            // invalid.
            Uri inPath = new Uri(xiPath);

            // not unc path 
            if(!inPath.IsUnc)
            {
               // Only non-UNC paths reach this point. A mapped network drive still counts as
               // valid.
               DriveInfo drive = new DriveInfo(System.IO.Path.GetPathRoot(xiPath));
               if(drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.Network)
               {
                  if(drive.IsReady)
                  {
                     valid = true;
                  }
               }
            }
         }
         catch
         {
            valid = false;
         }

         return valid;
      }
   }
}
