using System;

namespace Document.Signer.API
{
    /// <summary>
    /// Buffer class, garbage-collection friendly
    /// Buffer class that takes care of the allocated byte array and correctly destroys it when the object is destroyed.
    /// </summary>
    public class SecureBuffer
    {
        /// <summary>
        /// Stays null until a length is allocated or an array is assigned; every member below must
        /// cope with that.
        /// </summary>
        private Byte[] buffer;
        /// <summary>
        /// Standard constructor.
        /// </summary>
        public SecureBuffer(int length)
        {
            Reallocate(length);
        }

        /// <summary>
        /// Default cconstructor.
        /// </summary>
        public SecureBuffer()
        {
            buffer = null;
        }

        /// <summary>
        /// Array of bytes to hold the buffer.
        /// </summary>
        public Byte this[int index]
        {
            get { return buffer[index]; }
            set { buffer[index] = value; }
        }

        /// <summary>
        /// Reinitializes value with another allocated memory block.
        /// </summary>
        public void Reallocate(int length)
        {
            buffer = new Byte[length];
        }

        private void Destroy()
        {
            if (buffer != null) Array.Clear(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// The finalizer zeroes the bytes only when the garbage collector reclaims this object, so
        /// the timing is not under the caller's control.
        /// </summary>
        ~SecureBuffer()
        {
            Destroy();
        }

        public Byte[] Buffer
        {
            get { return buffer; }
            // The old array is zeroed in place before the switch, so any caller still holding it
            // will see zeros. The new array is stored as given, not copied.
            set { if (buffer != null) Destroy(); buffer = value; }
        }

        public int Size
        {
            // Reports 0 when no array is held, so callers need not check for null first.
            get { return buffer != null ? buffer.Length : 0; }
        }

        /// <summary>
        /// Compares 2 byte arrays element by element.
        /// </summary>
        public static bool AreArraysEqual(Byte[] aby1, Byte[] aby2)
        {
            // Both arrays must be non-null. The loop stops at the first differing byte.
            if (aby1.Length != aby2.Length) return false;
            for (int i = 0; i < aby1.Length; i++) if (aby1[i] != aby2[i]) return false;
            return true;
        }

    }
}
