/*
 * Stores one user's name and LocalConfig for XML serialization, with the name as an attribute and
 * the config as a child element. It also lists local Windows accounts through the Netapi32 user
 * enumeration call.
 */
using System;
using System.Collections.Generic;
using DradaTo.Components.Pureiblocker.HttpProxy;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
namespace DradaTo.Components.Pureiblocker.Configuration
{
    public class User
    {
        /// <summary>
        /// Level 0 user record: a single pointer to the account name, marshalled as a Unicode
        /// string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct USER_INFO_0
        {
            public string Username;
        }

        [DllImport("Netapi32.dll")]
        private extern static int NetApiBufferFree(IntPtr Buffer);

        [DllImport("Netapi32.dll", CharSet=CharSet.Unicode)]
        static extern int NetUserEnum(
            [MarshalAs(UnmanagedType.LPWStr)] string servername,
            int level,
            int filter,
            out IntPtr bufptr,
            int prefmaxlen,
            out int entriesread,
            out int totalentries,
            out int resume_handle
        );

        /// <summary>
        /// Asks for all entries in one buffer (prefmaxlen -1) with filter 2, normal accounts. It
        /// then walks the returned array by the struct size, copying each name before the buffer is
        /// freed. When no entries are read, an empty list comes back and no buffer is freed.
        /// </summary>
        public static List<string> GetLocalUsers()
        {
            int iReading;
            int iTotal;
            int iHandle;
            IntPtr pBuffer;
            NetUserEnum(null, 0, 2, out pBuffer, -1, out iReading, out iTotal, out iHandle);
            if (iReading > 0)
            {
                List<string> listNames = new List<string>();
                IntPtr pCurrentBuffer = pBuffer;
                for (int i = 0; i < iReading; i++) {
                    listNames.Add(((USER_INFO_0)Marshal.PtrToStructure(pCurrentBuffer, typeof(USER_INFO_0))).Username);
                    pCurrentBuffer = new IntPtr(pCurrentBuffer.ToInt64() + Marshal.SizeOf(typeof(USER_INFO_0)));
                }
                NetApiBufferFree(pBuffer);
                return listNames;
            }
            return new List<string>();
        }

        private string m_sName;
        private LocalConfig m_localConfig;

        [XmlAttribute]
        public string Name {
            set {
                m_sName = value;
            }
            get {
                return m_sName;
            }
        }

        [XmlElement]
        public LocalConfig Config {
            set {
                m_localConfig = value;
            }
            get {
                return m_localConfig;
            }
        }
    }
}
