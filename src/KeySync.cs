using System;
using System.Collections.Generic;
using System.Data;

namespace AlraLio.DataTransfer
{
	/// <summary>
	/// Translates the keys of an imported data set into the keys the database gave its rows.
	/// </summary>
	/// <remarks>A copy of the data set is taken before any table is stored. A row's old key is found in
	/// that copy, and the new key is read from the row at the same position in the live data set, whose
	/// rows the adapters have since stored and refreshed.</remarks>
	public class KeySync
	{
		/// <summary>
		/// The data set as it was read from the file
		/// </summary>
		private DataSet m_unmodifiedDataSet;

		/// <summary>
		/// The data set being imported
		/// </summary>
		private DataSet m_WorkingDataSet;

		/// <summary>
		/// Create a KeySync for a data set that is about to be imported.
		/// </summary>
		/// <param name="ds">The data set being imported.</param>
		public KeySync(DataSet ds)
		{
			m_WorkingDataSet = ds;
			m_unmodifiedDataSet = ds.Copy();
		}

		/// <summary>
		/// The data set as it was before the import.
		/// </summary>
		public DataSet UnmodifiedDataSet
		{
			get { return m_unmodifiedDataSet; }
		}

		/// <summary>
		/// Translate a key.
		/// </summary>
		/// <param name="tableIndex">The table holding the key.</param>
		/// <param name="oldKey">The key in the file.</param>
		/// <param name="column">The column holding the key.</param>
		/// <returns>The key in the database.</returns>
		public int GetKey(int tableIndex, int oldKey, string column)
		{
			return Convert.ToInt32(FindNewKey(tableIndex, oldKey, column));
		}

		/// <summary>
		/// Translate a 64 bit key.
		/// </summary>
		/// <param name="tableIndex">The table holding the key.</param>
		/// <param name="oldKey">The key in the file.</param>
		/// <param name="column">The column holding the key.</param>
		/// <returns>The key in the database.</returns>
		public long GetKey(int tableIndex, long oldKey, string column)
		{
			return Convert.ToInt64(FindNewKey(tableIndex, oldKey, column));
		}

		private object FindNewKey(int tableIndex, long oldKey, string column)
		{
			DataRowCollection rows = m_unmodifiedDataSet.Tables[tableIndex].Rows;
			for (int i = 0; i < rows.Count; i++)
			{
				if (!Convert.IsDBNull(rows[i][column]) && Convert.ToInt64(rows[i][column]) == oldKey)
				{
					return m_WorkingDataSet.Tables[tableIndex].Rows[i][column];
				}
			}
			throw new KeyNotFoundException(string.Format("No row of {0} has {1} = {2}.",
				m_unmodifiedDataSet.Tables[tableIndex].TableName, column, oldKey));
		}
	}
}
