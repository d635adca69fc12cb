/*
 * Joins files into one by copying their bytes back to back into a target file, with no format
 * handling. Combine first checks that the list is non-empty and that every path exists, so a bad
 * list throws before the target is created.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace rennetec
{
    public class CombineFile
    {
        /// <summary>
        /// the path of the presynthesized wave files
        /// </summary>
        public List<string> Files
        {
            get { return files; }
        }
        private List<string> files = new List<string>();
        public CombineFile()
        {
        }
        /// <summary>
        /// Stores the caller's list itself, so later changes through Files or the original
        /// reference affect Combine.
        /// </summary>
        public CombineFile(List<string> filePath)
        {
            files = filePath;
        }
        /// <summary>
        /// Combines the files specified by the document path.
        /// </summary>
        /// <param name="fullName"></param>
        public void Combine(string fullName)
        {
            if (files.Count <= 0)
            {
                throw (new Exception("文件列表为空"));
            }
            foreach (string one in files)
            {
                if (!File.Exists(one))
                {
                    throw (new Exception(string.Format("文件{0}不存在", one)));
                }
            }
            // Each read takes up to 102400 bytes; a 250000-byte file takes three reads before Read
            // returns 0.
            byte[] buffer = new byte[1024 * 100];
            using (FileStream targetStream = new FileStream(fullName, FileMode.Create))
            {
                int readLength = 0;
                FileStream sourceStream = null;
                for (int fileCounter = 0; fileCounter < files.Count; fileCounter++)
                {
                    sourceStream = new FileStream(files[fileCounter], FileMode.Open, FileAccess.Read);
                    while ((readLength = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                        targetStream.Write(buffer, 0, readLength);
                    sourceStream.Close();
                }
            }
        }
    }
}
