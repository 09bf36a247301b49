// Stand-in for the PACS's DICOM tag reader/writer component DWTagRW, which can't be had here:
// reads tags through the small DICOM reader in Dicom.cs. Windows paths (\\host\share\...) are
// taken with their backslashes turned into '/'.
using System;
using System.Collections.Generic;
using Dicom;

namespace MilaRen.DicomWeb.cmpDWTagRW
{
    public class DWTagRW
    {
        DicomDataset mCurrent;
        readonly Stack<DicomDataset> mParents = new Stack<DicomDataset>();

        /// <summary>False when the file can't be read as DICOM.</summary>
        public bool Open(string path, bool readOnly)
        {
            Close(false);
            try
            {
                mCurrent = DicomFile.Open(path.Replace('\\', '/')).Dataset;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The value of the tag in the current dataset, or null.</summary>
        public string GetFirstTagValue(ushort group, ushort element)
        {
            return mCurrent?.GetText(group, element);
        }

        /// <summary>Enters the first item of the sequence; false when there is none.</summary>
        public bool OpenSequence(ushort group, ushort element)
        {
            DicomDataset item = mCurrent?.GetFirstItem(group, element);
            if (item == null) return false;
            mParents.Push(mCurrent);
            mCurrent = item;
            return true;
        }

        public void CloseSequence()
        {
            if (mParents.Count > 0) mCurrent = mParents.Pop();
        }

        public void Close(bool save)
        {
            mCurrent = null;
            mParents.Clear();
        }
    }
}
