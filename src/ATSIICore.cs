using System;

namespace ATSIICore
{
	/// <summary>
	/// The progress of a long running operation, and a message describing its current step.
	/// </summary>
	public class ProgressChangedArgs : EventArgs
	{
		private float m_progress;
		private string m_message;

		/// <summary>
		/// Create the arguments of a progress change.
		/// </summary>
		/// <param name="progress">The progress, in percent.</param>
		/// <param name="message">What is being done.</param>
		public ProgressChangedArgs(float progress, string message)
		{
			m_progress = progress;
			m_message = message;
		}

		/// <summary>
		/// The progress, in percent.
		/// </summary>
		public float Progress
		{
			get { return m_progress; }
		}

		/// <summary>
		/// What is being done.
		/// </summary>
		public string Message
		{
			get { return m_message; }
		}
	}

	/// <summary>
	/// Handler of a progress change.
	/// </summary>
	public delegate void ProgressChangedHandler(ProgressChangedArgs args);

	/// <summary>
	/// The kinds of measurement attribute, as stored in Attributes.attType.
	/// </summary>
	public enum EAttributeType
	{
		eAttrDensity,
		eAttrDotGain,
		eAttrTrapping,
		eAttrPrintContrast,
		eAttrHueError,
		eAttrGrayBalance,
		eAttrGrayness,
		eAttrBrightness,
		eAttrink_L,
		eAttrink_A,
		eAttrink_B,
		eAttrDeltaE,
		eAttrDeltaL,
		eAttrDeltaA,
		eAttrDeltaB
	}

	/// <summary>
	/// The kind of standard a sheet side or color is measured against.
	/// </summary>
	public enum EStandardType : byte
	{
		ePrimary
	}
}
