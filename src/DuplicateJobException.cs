using System;

namespace AlraLio.DataTransfer
{
	/// <summary>
	/// Thrown when a job and project being imported already exist in the database.
	/// </summary>
	public class DuplicateJobException : ApplicationException
	{
		/// <summary>
		/// Create the exception for a job/project pair.
		/// </summary>
		/// <param name="jobName">The name of the job.</param>
		/// <param name="projectName">The name of the project.</param>
		public DuplicateJobException(string jobName, string projectName)
			: base(string.Format("Job '{0}' with project '{1}' already exists.", jobName, projectName))
		{
		}
	}
}
