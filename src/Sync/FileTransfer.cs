/*
 * Holds the state of one file transfer with a peer: outgoing transfers use the source stream and
 * sent count, while incoming ones use a temp file, write stream, received count and hash fields.
 */
using System;

namespace Entanglement.Sync
{
    public class FileTransfer
    {
        public ushort id;
        public long peer;
        public FileTransferCategory category;
        public string fileName;
        public long totalBytes;
        public bool outgoing;

        public System.IO.FileStream sourceStream;
        public long sentBytes;

        public System.IO.FileStream writeStream;
        public string tempPath;
        public long receivedBytes;
        public ulong rollingHash = 14695981039346656037UL;
        public ulong expectedHash;
        public bool hashReceived;
        public bool bytesComplete;

        public System.Action<FileTransfer> onComplete;
        public System.Action<FileTransfer> onFailed;
        public float lastActivity;
        public float sendReadyTime;
        public int lastLoggedProgress;

        /// <summary>
        /// Disposes each stream in its own try so a failure on one still closes the other, then
        /// nulls both so later calls do nothing.
        /// </summary>
        public void CloseStreams()
        {
            try { if (sourceStream != null) sourceStream.Dispose(); } catch { }
            try { if (writeStream != null) writeStream.Dispose(); } catch { }
            sourceStream = null;
            writeStream = null;
        }

        /// <summary>
        /// Closes the streams first so the temp file is no longer held open when deleted; delete
        /// errors are ignored.
        /// </summary>
        public void DiscardTemp()
        {
            CloseStreams();
            try { if (!string.IsNullOrEmpty(tempPath) && System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { }
        }
    }
}
