using System;
using System.IO;
using System.Text;

namespace DradaTo.Components.Pureiblocker.Controls {
    /// <summary>
    /// Reads a Windows shortcut (.lnk, the Shell Link Binary File Format): the target's path from
    /// LinkInfo and the description from the NAME_STRING. A shortcut that cannot be read, or one
    /// without a local target, gives an empty Path.
    /// </summary>
    public class FileShortcut {
        private const int m_ciHEADER_SIZE = 0x4C;
        private const int m_ciHAS_ID_LIST = 0x01;
        private const int m_ciHAS_LINK_INFO = 0x02;
        private const int m_ciHAS_NAME = 0x04;
        private const int m_ciIS_UNICODE = 0x80;
        private const int m_ciVOLUME_AND_LOCAL_PATH = 0x01;

        private string m_sPath;
        private string m_sName;
        private string m_sDescription;

        /// <summary> The full path of the file that the shortcut opens. </summary>
        public string Path {
            get { return m_sPath; }
        }

        /// <summary> The shortcut's own name, as the Start menu shows it. </summary>
        public string Name {
            get { return m_sName; }
        }

        public string Description {
            get { return m_sDescription; }
        }

        public FileShortcut(string sFile) {
            m_sName = System.IO.Path.GetFileNameWithoutExtension(sFile);
            m_sPath = string.Empty;
            m_sDescription = string.Empty;
            try {
                Read(File.ReadAllBytes(sFile));
            } catch { }
        }

        private void Read(byte[] abData) {
            if (BitConverter.ToInt32(abData, 0) != m_ciHEADER_SIZE) {
                return;
            }
            int iFlags = BitConverter.ToInt32(abData, 0x14);
            int iOffset = m_ciHEADER_SIZE;

            if ((iFlags & m_ciHAS_ID_LIST) != 0) {
                iOffset += 2 + BitConverter.ToUInt16(abData, iOffset);
            }
            if ((iFlags & m_ciHAS_LINK_INFO) != 0) {
                int iLinkInfoFlags = BitConverter.ToInt32(abData, iOffset + 8);
                if ((iLinkInfoFlags & m_ciVOLUME_AND_LOCAL_PATH) != 0) {
                    // The local base path and the common path suffix together name the target.
                    m_sPath = ReadAnsi(abData, iOffset + BitConverter.ToInt32(abData, iOffset + 16))
                        + ReadAnsi(abData, iOffset + BitConverter.ToInt32(abData, iOffset + 24));
                }
                iOffset += BitConverter.ToInt32(abData, iOffset);
            }
            if ((iFlags & m_ciHAS_NAME) != 0) {
                int iCount = BitConverter.ToUInt16(abData, iOffset);
                if ((iFlags & m_ciIS_UNICODE) != 0) {
                    m_sDescription = Encoding.Unicode.GetString(abData, iOffset + 2, iCount * 2);
                } else {
                    m_sDescription = Encoding.Default.GetString(abData, iOffset + 2, iCount);
                }
            }
        }

        private static string ReadAnsi(byte[] abData, int iStart) {
            int iEnd = Array.IndexOf(abData, (byte)0, iStart);
            return Encoding.Default.GetString(abData, iStart, iEnd - iStart);
        }
    }
}
