using System;
using System.Data;
using System.Data.SqlClient;
using ATSIICore;

namespace AlraLio.DataTransfer
{
	/// <summary>
	/// Reads and writes the tables of one IntelliTrax job, with one data adapter a table.
	/// </summary>
	/// <remarks>Every adapter selects the rows of the job given as the first parameter of its select
	/// command, in key order, and inserts the Added rows of its table. Where the key is an identity,
	/// the insert selects the stored row back, so the DataRow gets the key the database gave it.</remarks>
	public class TransferComponent : IDisposable
	{
		// The keys of the job's rows that several tables select by.
		private const string ProjectsOfJob = "SELECT pjID FROM Projects WHERE pjjbID = @jbID";
		private const string SheetSidesOfJob = "SELECT pssssID FROM ProjectSheetSides INNER JOIN Projects ON psspjID = pjID WHERE pjjbID = @jbID";
		private const string SheetsOfJob = "SELECT snshID FROM SheetNumbers WHERE snssID IN (" + SheetSidesOfJob + ")";
		private const string ZonesOfJob = "SELECT zoID FROM Zones WHERE zoshID IN (" + SheetsOfJob + ")";
		private const string ColorBarsOfJob = "SELECT sscbIDTop FROM SheetSides WHERE ssID IN (" + SheetSidesOfJob
			+ ") UNION SELECT sscbIDBottom FROM SheetSides WHERE ssID IN (" + SheetSidesOfJob + ")";
		private const string ColorDataOfJob = "SELECT cocodID FROM Colors WHERE cojbID = @jbID UNION SELECT mpchcodID FROM MeasuredPatches WHERE mpchZoID IN ("
			+ ZonesOfJob + ")";
		private const string TargetsOfJob = "SELECT pjProfilingTargetID FROM Projects WHERE pjjbID = @jbID";

		/// <summary>
		/// The connection the adapters use
		/// </summary>
		public SqlConnection conIntelliTrax;

		public SqlDataAdapter DaJobs;
		public SqlDataAdapter DaJobNotes;
		public SqlDataAdapter DaNotes;
		public SqlDataAdapter DaProjects;
		public SqlDataAdapter DAProjectNotes;
		public SqlDataAdapter DaPresses;
		public SqlDataAdapter DaProjectSheetSides;
		public SqlDataAdapter DASheetSides;
		public SqlDataAdapter DASheetNumbers;
		public SqlDataAdapter DASheets;
		public SqlDataAdapter DAZones;
		public SqlDataAdapter DAColorBars;
		public SqlDataAdapter DAPatches;
		public SqlDataAdapter DAColorTypes;
		public SqlDataAdapter DAColors;
		public SqlDataAdapter DAColorData;
		public SqlDataAdapter DAColorSpectralData;
		public SqlDataAdapter DAInkWells;
		public SqlDataAdapter DAInkWellKeysOffStatus;
		public SqlDataAdapter DAZoneAverages;
		public SqlDataAdapter DAMeasuredPatches;
		public SqlDataAdapter DAAttributes;
		public SqlDataAdapter DATarTol;
		public SqlDataAdapter DACurrentProfilingTargets;
		public SqlDataAdapter DACurrentProfilingSpotColors;
		public SqlDataAdapter DACurrentProfilingEnvironment;
		public SqlDataAdapter DACurrentProfilingOptions;

		/// <summary>
		/// All the adapters, in the order Export fills them
		/// </summary>
		private SqlDataAdapter[] m_adapters;

		/// <summary>
		/// The transaction of an import
		/// </summary>
		private SqlTransaction m_transaction;

		/// <summary>
		/// Raised as each table is exported.
		/// </summary>
		public event ProgressChangedHandler ProgressChanged;

		/// <summary>
		/// Create the adapters on an open connection.
		/// </summary>
		/// <param name="con">The IntelliTrax database.</param>
		public TransferComponent(SqlConnection con)
		{
			conIntelliTrax = con;
			m_adapters = new SqlDataAdapter[] {
				DaJobs = CreateAdapter("Jobs", "jbID", "jbName, jbIsPolarized", "jbID = @jbID"),
				DaJobNotes = CreateAdapter("JobNotes", "jnID", "jnjbID, jnText", "jnjbID = @jbID"),
				DaNotes = CreateAdapter("Notes", "ntID", "ntjnID, ntText", "ntjnID IN (SELECT jnID FROM JobNotes WHERE jnjbID = @jbID)"),
				DaProjects = CreateAdapter("Projects", "pjID", "pjjbID, pjprID, pjName, pjProfilingTargetID", "pjjbID = @jbID"),
				DAProjectNotes = CreateAdapter("ProjectNotes", "pnID", "pnpjID, pnText", "pnpjID IN (" + ProjectsOfJob + ")"),
				DaPresses = CreateAdapter("Presses", "prID", "prName, prAlleyZoneWidth", "prID IN (SELECT pjprID FROM Projects WHERE pjjbID = @jbID)"),
				DaProjectSheetSides = CreateAdapter("ProjectSheetSides", null, "psspjID, pssssID", "psspjID IN (" + ProjectsOfJob + ")"),
				DASheetSides = CreateAdapter("SheetSides", "ssID", "sscbIDTop, sscbIDBottom, sscoPaperID, ssOKshID, ssStandardType",
					"ssID IN (" + SheetSidesOfJob + ")"),
				DASheetNumbers = CreateAdapter("SheetNumbers", null, "snssID, snshID, snNumber", "snssID IN (" + SheetSidesOfJob + ")"),
				DASheets = CreateAdapter("Sheets", "shID", "shMemo", "shID IN (" + SheetsOfJob + ")"),
				DAZones = CreateAdapter("Zones", "zoID", "zoshID, zoNumber", "zoshID IN (" + SheetsOfJob + ")"),
				DAColorBars = CreateAdapter("ColorBars", "cbID", "cbName", "cbID IN (" + ColorBarsOfJob + ")"),
				DAPatches = CreateAdapter("Patches", "pchID", "pchcbID, pchNumber", "pchcbID IN (" + ColorBarsOfJob + ")"),
				DAColorTypes = CreateAdapter("ColorTypes", "cotID", "cotName", null),
				DAColors = CreateAdapter("Colors", "coID", "cojbID, cocodID, cocotID, coID1, coID2, coID3, coName, coStandardType", "cojbID = @jbID"),
				DAColorData = CreateAdapter("ColorData", "codID", "codL, codA, codB", "codID IN (" + ColorDataOfJob + ")"),
				DAColorSpectralData = CreateAdapter("ColorSpectralData", "csdID", "csdcodID, csdType, csdValues", "csdcodID IN (" + ColorDataOfJob + ")"),
				DAInkWells = CreateAdapter("InkWells", "iwID", "iwssID, iwcoID, iwNumber, iwIsSelectedForMakeOK", "iwssID IN (" + SheetSidesOfJob + ")"),
				DAInkWellKeysOffStatus = CreateAdapter("InkWellKeysOffStatus", null, "iwksiwssID, iwksKeysOff", "iwksiwssID IN (" + SheetSidesOfJob + ")"),
				DAZoneAverages = CreateAdapter("ZoneAverages", null, "zazoID, zacoID, zaDensity, zaDotGain, zaTrapping, zaPrintContrast, zaHueError, "
					+ "zaGrayBalance, zaGrayness, zaBrightness, zaL, zaA, zaB, zaG7NeutralDensity, zaG7DeltaEAB", "zazoID IN (" + ZonesOfJob + ")"),
				DAMeasuredPatches = CreateAdapter("MeasuredPatches", "mpchID", "mpchZoID, mpchpchID, mpchcodID", "mpchZoID IN (" + ZonesOfJob + ")"),
				DAAttributes = CreateAdapter("Attributes", "attID", "attType, attStatus", null),
				DATarTol = CreateAdapter("TarTols", "ttID", "ttcoID, ttattID, ttTolerance", "ttcoID IN (SELECT coID FROM Colors WHERE cojbID = @jbID)"),
				DACurrentProfilingTargets = CreateAdapter("CurrentProfilingTargets", "pftgID", "pftgName", "pftgID IN (" + TargetsOfJob + ")"),
				DACurrentProfilingSpotColors = CreateAdapter("CurrentProfilingSpotColors", "pfclID", "pfclTargetFID, pfclName",
					"pfclTargetFID IN (" + TargetsOfJob + ")"),
				DACurrentProfilingEnvironment = CreateAdapter("CurrentProfilingEnvironment", "pfevID", "pfevProjectFID, pfevName",
					"pfevProjectFID IN (" + ProjectsOfJob + ")"),
				DACurrentProfilingOptions = CreateAdapter("CurrentProfilingOptions", "pfopID", "pfopProjectFID, pfopName",
					"pfopProjectFID IN (" + ProjectsOfJob + ")") };

			// Import rewrites the color links and types of the stored colors.
			DAColors.UpdateCommand = new SqlCommand("UPDATE Colors SET cocotID = @cocotID, coID1 = @coID1, coID2 = @coID2, coID3 = @coID3 "
				+ "WHERE (coID = @coID)", conIntelliTrax);
			AddSourceParameters(DAColors.UpdateCommand, "cocotID, coID1, coID2, coID3, coID");
		}

		/// <summary>
		/// Create the adapter of a table.
		/// </summary>
		/// <param name="tableName">The table, and the DataSet table it fills.</param>
		/// <param name="identityColumn">The key the database assigns, or null.</param>
		/// <param name="columns">The other columns.</param>
		/// <param name="jobCondition">Selects the rows of the job @jbID, or null for all rows.</param>
		private SqlDataAdapter CreateAdapter(string tableName, string identityColumn, string columns, string jobCondition)
		{
			string selectColumns = (identityColumn == null) ? columns : identityColumn + ", " + columns;
			string select = "SELECT " + selectColumns + " FROM " + tableName;

			SqlDataAdapter adapter = new SqlDataAdapter();
			adapter.TableMappings.Add("Table", tableName);
			adapter.SelectCommand = new SqlCommand(select + (jobCondition == null ? "" : " WHERE (" + jobCondition + ")")
				+ " ORDER BY " + selectColumns.Split(',')[0], conIntelliTrax);
			if (jobCondition != null)
			{
				adapter.SelectCommand.Parameters.Add("@jbID", SqlDbType.Int);
			}

			string insert = "INSERT INTO " + tableName + " (" + columns + ") VALUES (@" + columns.Replace(", ", ", @") + ")";
			if (identityColumn != null)
			{
				insert += "; " + select + " WHERE (" + identityColumn + " = SCOPE_IDENTITY())";
			}
			adapter.InsertCommand = new SqlCommand(insert, conIntelliTrax);
			AddSourceParameters(adapter.InsertCommand, columns);
			return adapter;
		}

		/// <summary>
		/// Add a parameter a column, named after it, that takes the row's value of the column.
		/// </summary>
		private static void AddSourceParameters(SqlCommand command, string columns)
		{
			foreach (string column in columns.Split(','))
			{
				command.Parameters.Add(new SqlParameter("@" + column.Trim(), null)).SourceColumn = column.Trim();
			}
		}

		/// <summary>
		/// The transaction of the import, once BeginTransaction has been called.
		/// </summary>
		public SqlTransaction Transaction
		{
			get { return m_transaction; }
		}

		/// <summary>
		/// Begin the transaction that every adapter's commands then run in.
		/// </summary>
		/// <returns>The transaction.</returns>
		public SqlTransaction BeginTransaction()
		{
			m_transaction = conIntelliTrax.BeginTransaction();
			foreach (SqlDataAdapter adapter in m_adapters)
			{
				adapter.SelectCommand.Transaction = m_transaction;
				adapter.InsertCommand.Transaction = m_transaction;
			}
			DAColors.UpdateCommand.Transaction = m_transaction;
			return m_transaction;
		}

		/// <summary>
		/// Fill a data set with the tables of a job.
		/// </summary>
		/// <param name="jobID">The job.</param>
		/// <param name="ds">The data set to fill.</param>
		public void Export(int jobID, DataSet ds)
		{
			for (int i = 0; i < m_adapters.Length; i++)
			{
				SqlDataAdapter adapter = m_adapters[i];
				if (adapter.SelectCommand.Parameters.Count > 0)
				{
					adapter.SelectCommand.Parameters[0].Value = jobID;
				}
				OnProgressChanged(i * 100f / m_adapters.Length, adapter.TableMappings[0].DataSetTable);
				adapter.Fill(ds);
			}

			// The notes have no remap step on import: these relations carry the new job and job note
			// keys into them as the parent rows are stored.
			ds.Relations.Add("JobsJobNotes", ds.Tables["Jobs"].Columns["jbID"], ds.Tables["JobNotes"].Columns["jnjbID"]);
			ds.Relations.Add("JobNotesNotes", ds.Tables["JobNotes"].Columns["jnID"], ds.Tables["Notes"].Columns["ntjnID"]);
		}

		/// <summary>
		/// Determine whether a job with a project of the given name is stored already.
		/// </summary>
		/// <param name="jobName">The name of the job.</param>
		/// <param name="projectName">The name of the project.</param>
		/// <returns>true if the pair exists.</returns>
		public bool DoesJobExist(string jobName, string projectName)
		{
			SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM Jobs INNER JOIN Projects ON pjjbID = jbID "
				+ "WHERE jbName = @jbName AND pjName = @pjName", conIntelliTrax, m_transaction);
			command.Parameters.AddWithValue("@jbName", jobName);
			command.Parameters.AddWithValue("@pjName", projectName);
			return Convert.ToInt32(command.ExecuteScalar()) > 0;
		}

		private void OnProgressChanged(float progress, string message)
		{
			if (ProgressChanged != null)
			{
				ProgressChanged(new ProgressChangedArgs(progress, message));
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Release the adapters, and roll back a transaction that was not committed.
		/// </summary>
		public void Dispose()
		{
			if (m_transaction != null)
			{
				m_transaction.Dispose();
				m_transaction = null;
			}
			foreach (SqlDataAdapter adapter in m_adapters)
			{
				adapter.Dispose();
			}
		}

		#endregion
	}
}
