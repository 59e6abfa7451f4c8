using System;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;

namespace ModuleLoading
{
	/// <summary>
	///A ModuleLoadException is thrown by a module load exception handler when the module
	///cannot be loaded. A ModuleLoadException wraps the underlying exception and may include
	///another exception that was thrown while handling the module load failure.
	/// </summary>
	[Serializable]
	internal class ModuleLoadException : Exception
	{
		/// <summary>
		/// Text for a failure raised while handling an earlier load failure.
		/// </summary>
		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

		protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base (info, context){}

		/// <summary>
		///The underlying (or inner) exception of ModuleLoadException is the load failure exception.
		///</summary>
		public ModuleLoadException(string message, Exception innerException) : base(message, innerException){}

		/// <summary>
		///Constructs a ModuleLoadException with a specific message.
		///</summary>
		public ModuleLoadException(string message) : base(message){}
	}

	[Serializable]
	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		/// <summary>
		/// Construct string for the form "{0} {1} {2} {3}" where
		///{0} is GetType()
		///{1} is Message
		///{2} is InnerException or string.Empty when it is not specified
		///{3} is NestedException or string.Empty when it is not specified.
		/// </summary>
		private const string formatString = "\n{0}: {1}\n" +
			"--- Start of primary exception ---\n" +
			"{2}\n" +
			"--- End of primary exception ---\n\n" +
			"--- Start of nested exception ---\n" +
			"{3}\n" +
			"--- End of nested exception ---\n";

		/// <summary>Contains the exception that was thrown by module load exception
		///handler.
		/// </summary>
		private Exception mNestedException;

		protected ModuleLoadExceptionHandlerException(
			SerializationInfo info,
			StreamingContext context) : base(info, context)
		{
			// The key must match the one written in GetObjectData, or the nested exception is lost
			// when the object is deserialized.
			NestedException = (Exception)(info.GetValue("NestedException", typeof(Exception)));
		}

		/// <summary>
		/// Constructs a new ModuleLoadExceptionHandlerException.
		/// </summary>
		public ModuleLoadExceptionHandlerException(
			string message,  // the exception message
			Exception innerException, // the original exception that caused the module load exception handler to trigger
			Exception nestedException // the exception that was thrown while handling the module load failure
			) : base(message, innerException)
		{
			NestedException = nestedException;
		}

		/// <summary>
		/// Gets or sets the nested exception that was thrown by the module load
		/// exception handler when it was processing the underlying cause of a module load failure.
		/// </summary>
		public Exception NestedException
		{
			get { return this.mNestedException; }
			set { this.mNestedException = value; }
		}

		/// <summary>
		/// Gets the exception string for displaying the exception, made of the type,
		/// the message, the primary exception and the nested exception.
		/// </summary>
		public override string ToString( )
		{
			String innerExcepString;
			String nestedExcepString;

			if (InnerException != null)
			{
				innerExcepString = InnerException.ToString();
			}
			else
			{
				innerExcepString = string.Empty;
			}

			if (NestedException != null)
			{
				nestedExcepString = NestedException.ToString();
			}
			else
			{
				nestedExcepString = string.Empty;
			}

			return string.Format(formatString, new Object[] { 
				GetType(),
				Message != null ? Message : string.Empty,
			
				innerExcepString != null ? innerExcepString : string.Empty,

				nestedExcepString != null ? nestedExcepString : string.Empty
			});
		}

		/// <summary>
		/// Called by underlying Exception.GetObjectData() before serialization, this 
		/// allows sending more than just the message across the wire.
		/// </summary>
		[SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			// Stored under the same key that the serialization constructor reads back.
			info.AddValue("NestedException", NestedException, typeof(Exception));
		}
	} // ModuleLoadExceptionHandlerException
} // namespace ModuleLoading
