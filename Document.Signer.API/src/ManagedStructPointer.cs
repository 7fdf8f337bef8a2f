/*
 * Gives native code a pointer tied to a managed object in one of three forms: a raw byte copy, a
 * fresh marshalled copy of a structure, or a weak GCHandle to the object itself. Pointer and
 * GetStructure read back from whichever form was chosen. The finalizer releases that form: it
 * destroys and frees marshalled memory, or frees the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Document.Signer.API
{
	public class ManagedStructPointer
	{
		private IntPtr data = IntPtr.Zero;
		private System.Type structType;
		private bool asHandle = false;
		private bool marshalled = false;
		private System.Runtime.InteropServices.GCHandle gc;

		public IntPtr Pointer
		{
			// In handle mode this is the GCHandle value, not the address of the object's data, so
			// native code can only pass it back.
			get { return asHandle ? GCHandle.ToIntPtr(gc) : data; }
		}

		public object GetStructure()
		{
			return asHandle ? gc.Target : Marshal.PtrToStructure(data, structType);
		}

		public ManagedStructPointer(byte[] bytes, System.Type structType)
		{
			data = Marshal.AllocCoTaskMem(bytes.Length);
			Marshal.Copy(bytes, 0, data, bytes.Length);
			this.structType = structType;
		}

		public ManagedStructPointer(object obj)
		{
			this.structType = obj.GetType();
			// Marshal.SizeOf needs the object's type to have a marshalable layout.
			data = Marshal.AllocCoTaskMem(Marshal.SizeOf(obj));
			Marshal.StructureToPtr(obj, data, false);
			marshalled = true;
		}

		private ManagedStructPointer()
		{

		}

		public static ManagedStructPointer CreateAsHandle(object obj)
		{
			ManagedStructPointer result = new ManagedStructPointer();
			result.asHandle = true;
			// A weak handle does not keep obj alive; once obj is collected, gc.Target and
			// GetStructure return null.
			result.gc = GCHandle.Alloc(obj, GCHandleType.Weak);
			return result;
		}

		~ManagedStructPointer()
		{
			if (!asHandle)
			{
				// Frees memory the marshalled fields point to before releasing the block itself; fields
				// copied in as bytes point to memory this object does not own.
				if (marshalled)
					Marshal.DestroyStructure(data, structType);
				Marshal.FreeCoTaskMem(data);
			}
			else
				gc.Free();
		}
	}
}
