/*
 * Wraps a native TXT record so key/value pairs can be added or removed and the encoded bytes read
 * back for publishing. The constructor allocates a 16-byte unmanaged block for the record
 * reference; Dispose, also run by the finalizer, deallocates the record and frees that block once.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Networking.Bonjour
{
    public class TxtRecord
    {

        IntPtr handle = System.IntPtr.Zero;
        Encoding encoding = new System.Text.UTF8Encoding();

        public TxtRecord()
        {
            this.handle = Marshal.AllocHGlobal(16);
            Native.TXTRecordCreate(this.handle, 0, System.IntPtr.Zero);
        }

        // A record that nothing disposes, such as that of each service found while browsing, is
        // released once it is no longer used
        ~TxtRecord()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (this.handle == System.IntPtr.Zero)
            {
                return;
            }

            Native.TXTRecordDeallocate(this.handle);
            Marshal.FreeHGlobal(this.handle);
            this.handle = System.IntPtr.Zero;
        }

        public void Add(string key, string value)
        {
            // Keys go to native code as C strings, so a terminating null is appended when missing;
            // an empty key throws IndexOutOfRangeException here.
            if (key[key.Length - 1] != 0)
            {
                key += '\0';
            }
            if (value.Length > 127)
            {
                value = value.Substring(0, 127);
            }
            // Values are capped at 127 UTF-8 bytes: 100 copies of é encode to 200 bytes, so
            // characters are dropped until 63 remain (126 bytes).
            while (encoding.GetByteCount(value) > 127)
            {
                value = value.Substring(0, value.Length - 1);
            }

            var keyBytes = encoding.GetBytes(key);
            var valueBytes = encoding.GetBytes(value);

            Native.TXTRecordSetValue(this.handle, keyBytes, (sbyte)valueBytes.Length, valueBytes);
        }

        public void Remove(string key)
        {
            if (key[key.Length - 1] != 0)
            {
                key += '\0';
            }

            var keyBytes = encoding.GetBytes(key);
            Native.TXTRecordRemoveValue(this.handle, keyBytes);
        }

        /// <summary>
        /// Returns a copy of the current encoded record; an empty record gives a zero-length array.
        /// </summary>
        public byte[] GetBytes()
        {
            var len = Native.TXTRecordGetLength(this.handle);
            byte[] bytes = new byte[len];
            Marshal.Copy(Native.TXTRecordGetBytesPtr(this.handle), bytes, 0, len);
            return bytes;
        }
    }

}
