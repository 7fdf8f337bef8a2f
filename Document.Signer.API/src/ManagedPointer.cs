/*
 * Owns one block of COM task memory, sized as a count of elements of a marshalled type, for native
 * calls to read or write as raw bytes. The constructor allocates the block, SetContents and
 * GetBytes copy the whole block in and out, and DestroyContent overwrites it with zeros. The
 * finalizer frees the block unless finalization has been suppressed, in which case the block is
 * never released.
 */
using System;
using System.Runtime.InteropServices;
using Document.Signer.API.Properties;

namespace Document.Signer.API
{
	public class ManagedPointer
	{
		#region Загальні члени

		private IntPtr pointer = IntPtr.Zero;

		public IntPtr Pointer
		{
			get { return pointer; }
		}

		private Type type;
		private int size;	// к-сть структур
		private int marshalSize;	// к-сть байт у структурі

		public int Size
		{
			get { return size*marshalSize; }
			// The byte count is divided down to whole elements, so it truncates: for an Int32
			// buffer, setting 10 stores 2 elements and Size then reads 8.
			set { size = value/marshalSize; }
		}

		#endregion

		#region Загальні методи

		public ManagedPointer(int size, System.Type type)
		{
			this.type = type;
			this.size = size;
			marshalSize = Marshal.SizeOf(type);
			pointer = Marshal.AllocCoTaskMem(this.size*marshalSize);
		}

		~ManagedPointer()
		{
			if (pointer != IntPtr.Zero)
			{
				Marshal.FreeCoTaskMem(pointer);
			}

		}

		public void DestroyContent()
		{
			if (pointer != IntPtr.Zero)
			{
				// The new array is all zeros, so the copy clears every byte of the block.
				byte[] x = new byte[size*marshalSize];
				Marshal.Copy(x, 0, pointer, x.Length);
				
			}
		}

		#endregion

		#region Методи для наповнення інформацією

		public void SetContents(byte[] contents)
		{
			// The input must fill the block exactly; shorter or longer input is rejected rather
			// than partly copied.
			if (pointer == IntPtr.Zero || Size != contents.Length)
				throw new Exception(Strings.Util_SetContents_InvalidBufferSize);
			Marshal.Copy(contents, 0, pointer, contents.Length);
		}

		#endregion

		#region Функції повернення інформації

		public byte[] GetBytes()
		{
			byte[] x = new byte[size * marshalSize];
			Marshal.Copy(pointer, x, 0, x.Length);
			return x;
		}

		#endregion
	}
}
