/*
 * A callback that ignores every progress call; its Action of 0 matches neither INFLATE nor
 * DEFLATE, so HPI2_File still makes its start and end calls, which then do nothing.
 */
using System;

namespace HPIUtil.NET
{

    internal class NullCallback : IHpiUtilCallback
    {
        public NullCallback()
        {
        }

        public void StartCompression(short action)
        {
        }
        public void SetNumFiles(long numfiles)
        {
        }
        public void CompressionProgress(string filename)
        {
        }
        public void EndCompression()
        {
        }
        public short Action
        {
            get
            {
                return 0;
            }
        }
    }
}
