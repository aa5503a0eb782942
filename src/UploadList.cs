/*
 * Holds a prepared upload batch: the file paths, the location of the CRC file that goes with them,
 * and a byte total that is passed in rather than calculated here.
 */
using System.Collections.Generic;
using System.IO;

namespace WpfFTP {
    public class UploadList {
        IList<string> _fileList;
        string _crcFile;
        long _uploadSize;

        public UploadList(IList<string> fileList, string crcFile, long uploadSize) {
            _fileList = fileList;
            _crcFile = crcFile;
            _uploadSize = uploadSize;
        }

        public IList<string> Files2Upload { get { return _fileList; } }

        public int TotalFileCount {
            get {
                // With three listed files this returns 4; unlike UploadDir, it expects a non-null
                // list.
                return _fileList.Count + 1; // add 1 for crc file
            }
        }

        /// <summary>
        /// Taken from the first path only, and null when the list is null or empty.
        /// </summary>
        public string UploadDir {
            get {
                if (_fileList != null && _fileList.Count > 0) {
                    return Path.GetDirectoryName(_fileList[0]);
                }
                return null;
            }
        }
        public string crcFileLocation {
            get { return _crcFile; }
        }

        public long TotalFileSize { get { return _uploadSize; } }
    }
}
