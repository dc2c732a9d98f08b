using System;
using System.Data;

namespace ImportExportTest
{
	/// <summary>
	/// A job's data as it is kept in a data table (.dat) file: the DataSet written as XML with its schema.
	/// </summary>
	public class ImportExportFile
	{
		/// <summary>
		/// The job the data belongs to
		/// </summary>
		private int m_jobID;

		/// <summary>
		/// The tables of the job
		/// </summary>
		private DataSet m_WorkingDataSet = new DataSet();

		/// <summary>
		/// The job the data belongs to.
		/// </summary>
		public int JobID
		{
			get { return m_jobID; }
			set { m_jobID = value; }
		}

		/// <summary>
		/// The tables of the job.
		/// </summary>
		public DataSet WorkingDataSet
		{
			get { return m_WorkingDataSet; }
		}

		/// <summary>
		/// Write the data set and its schema to the specified file.
		/// </summary>
		/// <param name="fileName">The name of the file.</param>
		public void Save(string fileName)
		{
			m_WorkingDataSet.WriteXml(fileName, XmlWriteMode.WriteSchema);
		}

		/// <summary>
		/// Read a file written by Save. Its rows are new (Added), ready to be imported.
		/// </summary>
		/// <param name="fileName">The name of the file.</param>
		public void Load(string fileName)
		{
			m_WorkingDataSet = new DataSet();
			m_WorkingDataSet.ReadXml(fileName, XmlReadMode.ReadSchema);
			m_jobID = (int)m_WorkingDataSet.Tables["Jobs"].Rows[0]["jbID"];
		}
	}
}
