/*
 * Moves a file's contents in and out of a list of HiveSync Items of at most 20 KB each.
 * CreateForDownload opens an existing file for reading, and ToItemArray slices it from the current
 * offset into Items named "Data". CreateForUpload opens a fresh temp file for writing,
 * FromItemArray appends each Item's bytes, and MoveTo renames the result. The stream stays open
 * until Close or Dispose.
 */
using System;
using System.IO;
using Nexus.Protocol.HiveSync;

namespace Nexus.Protocol
{
	/// <summary>
	/// This class is used to transfer a file lager than the MAX_ITEM_LENGTH
	/// in the communication.
	/// </summary>
	public class FileTransferInfo : IDisposable
	{
		/// <summary>
		/// Each slice holds at most 20480 bytes, so a 50000-byte file yields slices of 20480, 20480
		/// and 9040.
		/// </summary>
		private const int MAX_ITEM_LENGTH = 1024 * 20;

		private long     _lTotalSize;
		private long     _lCurrentOffset;
		private string   _fileName;
		private FileStream  _oFS;

		protected FileTransferInfo() {}

		//
		// Create a FileTransferInfo object to queue a requestUpdate.
		//
        public static FileTransferInfo CreateForDownload(string strFileName)
        {
            FileTransferInfo oFTI = new FileTransferInfo();
            if (!Path.IsPathRooted(strFileName))
            {
                // A relative name such as "a.txt" is resolved against the current directory.
                strFileName = Path.Combine(Environment.CurrentDirectory, strFileName);
            }
            oFTI.Open(strFileName, false);
            return oFTI;
        }

        public static void Delete(string strFileName)
        {
            new FileInfo(strFileName).Delete();
        }

		//
		// Create a FileTransferInfo object to send as a part of responseUpdate.
		//
		public static FileTransferInfo CreateForUpload()
		{
			FileTransferInfo oFTI = new FileTransferInfo();
			// GetTempFileName creates an empty file, so the existence check in Open passes and
			// writing starts at length zero.
			oFTI.Open(Path.GetTempFileName(), true);
			return oFTI;
		}

		public void Open(string filename, bool forWrite)
		{
			_lCurrentOffset = 0;
			_fileName = filename;

			FileInfo fi = new FileInfo(filename);

			if (!fi.Exists)
			{
				throw new Exception("Cannot find file " + _fileName);
			}

			if (!forWrite)
			{
				_oFS = fi.OpenRead();
				_lTotalSize = _oFS.Length;
			}
			else
			{
				_oFS = fi.OpenWrite();
				_lTotalSize = 0;
			}

		}

        //
        // Get a new byte slice and move
        //
        public byte[] GetBytes(int lLength)
        {
            // Clamps the request to the unread bytes, so the last slice is shorter and the offset
            // never passes the total size.
            if (lLength > (_lTotalSize - _lCurrentOffset)) lLength = (int)(_lTotalSize - _lCurrentOffset);
            byte[] buf = new byte[lLength];
            _oFS.Read(buf, 0, lLength);
            _lCurrentOffset += lLength;
            return buf;
        }

        //
        // Write a new byte slice and move
        //
        public void PutBytes(byte[] data)
        {
            _oFS.Write(data, 0, data.Length);
            // Offset and size follow the stream, growing with each appended slice.
            _lCurrentOffset = _oFS.Position;
            _lTotalSize = _oFS.Length;
        }

		public System.Collections.ArrayList ToItemArray()
		{
            // Slicing starts at the current offset, so a second call after all bytes are read
            // returns an empty list.
            System.Collections.ArrayList a = new System.Collections.ArrayList(100);

			// Let's get all the item slices
			while (_lCurrentOffset < _lTotalSize)
			{
                Meta m = new Meta();
                m.Name = "Data";
                Data d = new Data(GetBytes(MAX_ITEM_LENGTH));
                Item i = new Item(m, d);
                a.Add(i);
			}

			return a;
		}
        
        //
        // Reconstruct the file from the array of Items
        //
        public void FromItemArray(Nexus.Protocol.HiveSync.Item[] itArray)
        {
            foreach (Nexus.Protocol.HiveSync.Item i in itArray)
            {
                // Items without Data are skipped.
                if (i.Data != null)
                {
                    PutBytes(i.Data.Value);
                }
            }
        }

		public void Close()
		{
			if (_oFS != null)
			{
				_oFS.Close();
				// Clearing the field makes a second Close or Dispose do nothing.
				_oFS = null;
			}
		}

		public void MoveTo(string targetFileName)
		{
			// File.Move fails when the destination exists, so any existing target is deleted
			// first.
			if (File.Exists(targetFileName))
			{
				File.Delete(targetFileName);
			}
			File.Move(_fileName, targetFileName);
		}

		public string Filename { get { return _fileName; } }

		public void Dispose()
		{
			Close();
			GC.SuppressFinalize(this);
		}
	}
}
