/*
 * Carries what is needed to upload a print file later: target printer, file names and path,
 * display name, size, owner, optional serialized IPP attributes and the time it was stashed.
 */
using System;

namespace ZenmeBex.PrinterManagement
{
    public sealed class StashedFileUploadInfo
    {
        public required int PrinterId
        {
            get;
            set;
        }

        /// <summary>
        /// This property can only be written; it forwards to PrinterId. An object initializer must
        /// still set PrinterId itself, because the compiler's required check is not met through
        /// this setter.
        /// </summary>
        [System.Obsolete("Use PrinterId instead")]
        public int SpoolerId
        {
            set => PrinterId = value;
        }

        public required string TargetFileName
        {
            get;
            set;
        }

        public required string InputFilePath
        {
            get;
            set;
        }

        public required string DisplayName
        {
            get;
            set;
        }

        public required long JobFileSize
        {
            get;
            set;
        }

        /// <summary>
        /// Null when there are no attributes to serialize.
        /// </summary>
        public byte[]? SerializedIppAttributes
        {
            get;
            set;
        }

        public required string JobOwner
        {
            get;
            set;
        }

        public DateTimeOffset? StashedAt
        {
            get;
            set;
        }
    }
}
