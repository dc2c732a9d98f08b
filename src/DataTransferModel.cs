using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using ATSIICore;

using ImportExportTest;

namespace AlraLio.DataTransfer
{
	/// <summary>
	/// Model that supports the import and export of IntelliTrax job data to and from a file.
	/// </summary>
	/// <remarks>Uses the TransferComponent utility class to do the SQL heavy lifting, this class does the data
	/// cleanup/sanity checking.</remarks>
	public class DataTransferModel : IDisposable
	{
		#region Private data members

		/// <summary>
		/// Supports translating our keys from one db instance to another
		/// </summary>
		private KeySync m_keySync;

		/// <summary>
		/// Database specifier that the TransferComponent will use to read/write IntelliTrax data
		/// </summary>
		private string m_connectString;

		/// <summary>
		/// The data set being imported
		/// </summary>
		private DataSet m_WorkingDataSet;

		/// <summary>
		/// The transfer component doing the database work
		/// </summary>
		private TransferComponent m_transfer;

		#endregion

		/// <summary>
		/// Create a DataTransferModel with an explicitly specified database.
		/// </summary>
		/// <param name="connectString">Specifies which database we use for the IntelliTrax job data.</param>
		public DataTransferModel(string connectString)
		{
			m_connectString = connectString;
		}

		/// <summary>
		/// Create a DataTransferModel without a database specifier.
		/// </summary>
		protected DataTransferModel()
		{
		}
    
		/// <summary>
		/// Export the specified data to the specified file.
		/// </summary>
		/// <param name="jobID">A job.</param>
		/// <param name="fileName">The name of the file.</param>
		/// <para>The data exported is the job table for the specified ID. All the projects for the job.
		/// All the patches for each project, and the measurements for each patch.</para>
		public void Export(int jobID, string fileName)
		{
			ImportExportFile file = new ImportExportFile();
			using(SqlConnection con = new SqlConnection(m_connectString))
			{
				con.Open();
				// This is kept in m_transfer too, so Dispose can release it if export is
				// interrupted.
				using(TransferComponent tc = m_transfer = new TransferComponent(con))
				{
					tc.ProgressChanged += new ProgressChangedHandler(tc_ProgressChanged);
					OnProgressChange(0, ResourceBundleDataTransfer.Instance.GetString("Exporting Job"));
					file.JobID = jobID;
					tc.Export(jobID, file.WorkingDataSet);
					OnProgressChange(100, ResourceBundleDataTransfer.Instance.GetString("Export Complete"));
				}
			}
					
			// The old file is deleted only after the export query succeeds, so a failed read
			// leaves the old file in place.
			if(File.Exists(fileName))
			{
				File.Delete(fileName);
			}
			file.Save(fileName);
		
			// Progress goes back to 0 after the file is written, so listeners see the process as
			// idle.
			OnProgressChange(0, ResourceBundleDataTransfer.Instance.GetString("Export Complete"));
		}

		/// <summary>
		/// Import an data table (.dat) file
		/// </summary>
		/// <param name="importExportFile">The file to import</param>
		/// <para/> The import runs in a single transaction, which is rolled back on any failure.
		public virtual void Import(ImportExportFile importExportFile)
		{
			DataSet ds = importExportFile.WorkingDataSet;
			m_WorkingDataSet = ds;

			// This assumes the file holds at least one job and one project row, or it throws
			// before any connection is opened.
			string jobname = (string)ds.Tables["Jobs"].Rows[0]["jbName"];
			string projname = (string)ds.Tables["Projects"].Rows[0]["pjName"];

			// KeySync is built before any table is written, so it can match the file's original
			// keys to the new ones.
			m_keySync = new KeySync(ds);
			int i = 0;
			using(SqlConnection con = new SqlConnection(m_connectString))
			{
				con.Open();

				using(TransferComponent tc = m_transfer = new TransferComponent(con))
				{	
					SqlTransaction tran = tc.BeginTransaction();
					try
					{
						OnProgressChange(10, ResourceBundleDataTransfer.Instance.GetString("Importing"));

						// This check runs inside the transaction, and nothing has been written
						// yet; a duplicate throws and rolls back an empty transaction.
						if (m_transfer.DoesJobExist(jobname, projname))
						{
							throw new DuplicateJobException(jobname, projname);
						}

						//IMPORTING STARTS HERE
						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Jobs"));

						int newJobKey = ImportJobTable();
					
						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Jobs"));
						// The file's job note keys turn negative first, so no new key meets an old one.
						foreach (DataRow row in ds.Tables["JobNotes"].Rows)
						{
							row["jnID"] = -(int)row["jnID"];
						}
						tc.DaJobNotes.Update(ds);

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Job Notes"));
						tc.DaNotes.Update(ds);

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Presses"));
						// for files saved before AlleyZoneWidth is added
						CheckAndAddColumn("Presses", "prAlleyZoneWidth", typeof(System.Single));
						tc.DaPresses.Update(ds);

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Sheets"));
						// for files saved before sheet memo got added
						CheckAndAddColumn("Sheets", "shMemo", typeof(System.String));
						tc.DASheets.Update(ds);

						// This reads the press key after the Presses update, so it is the key
						// stored in this database. Only the first press is used.
						System.Int32 pressID = (int)ds.Tables["Presses"].Rows[0]["prID"];

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Profiling Spot Colors"));
						// Profiling targets are saved before Projects, because UpdateProjects
						// remaps pjProfilingTargetID against their stored keys.
						UpdateCurrentProfilingSpotColors();

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Projects"));
						// Projects need the stored job and press keys, so Jobs and Presses are
						// updated before this point.
						UpdateProjects(newJobKey, pressID);
						tc.DaProjects.Update(ds);

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Project Notes"));
						UpdateProjectNotes();
						tc.DAProjectNotes.Update(ds);

						// Colors must be stored after ColorData and before color bars, sheet
						// sides, ink wells, zone averages and tolerances, which all remap coID or
						// codID.
						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Colors"));
						UpdateColors(newJobKey);

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Color Bars"));
						tc.DAColorBars.Update(ds);

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Sheet Sides"));
						UpdateSheetSides();

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Ink Wells"));
						UpdateInkWells();

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Ink Well Keys Off Status"));
						UpdateInkWellKeysOffStatus();

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Zones"));
						UpdateZones();

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Zone Averages"));
						UpdateZoneAverages();

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Patches"));
						UpdatePatches();

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Measured Patches"));
						UpdateMeasuredPatches();

						// Sheet numbers are remapped after sheet sides, and UpdateSheetSides has
						// already looked up snssID through KeySync.
						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Sheet Numbers"));
						UpdateSheetNumbers();

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Sheet Sides"));
						UpdateProjectSheetSides();

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Tolerance"));
						UpdateTarTol();

						OnProgressChange(i += 4, ResourceBundleDataTransfer.Instance.GetString("Profiling Chart"));
						UpdateProfilingTargetTablesReferencingProj();

						// 99 %
						OnProgressChange(99, ResourceBundleDataTransfer.Instance.GetString("Saving"));
						// Every step's writes go through this transaction and stay pending until
						// this commit.
						tran.Commit();
					}
					catch
					{
						tran.Rollback();
						throw;
					}
					finally
					{
						// This always resets progress and closes the connection. The working set
						// is dropped whether or not the import succeeded.
						OnProgressChange(0, string.Empty);
						tc.conIntelliTrax.Close();
						m_WorkingDataSet = null;
					}
				}
			}
		}

		/// <summary>
		/// Full or partial update of job table.
		/// </summary>
		/// <returns></returns>
		/// <remarks>Ensures that whatever we import contains a valid, non-null isPolarized entry.  When
		/// importing data from files queried on earlier versions of the software - we don't have an
		/// isPolarized column.</remarks>
		private int ImportJobTable()
		{
			// The column must exist before the update, so that older files insert false rather
			// than null.
			CheckHasIsPolarizedJobColumn();
			m_transfer.DaJobs.Update(m_WorkingDataSet, "Jobs");
			// The update stores the key the database assigned into the row, so this returns the
			// new job key.
			return (int)m_WorkingDataSet.Tables["Jobs"].Rows[0]["jbID"];
		}

		/// <summary>
		/// Determine if we have an isPolarized column - if not - add it and set it to false.
		/// </summary>
		/// <remarks>As of Performance 6.0 we support storing job data from 32-bit machines in a spectro 64-bit
		/// centro instance - and this is the case where we might get a dat file from a 32-bit machine without
		/// the isPolarized column.</remarks>
		private void CheckHasIsPolarizedJobColumn()
		{
			if (m_WorkingDataSet.Tables["Jobs"].Columns["jbIsPolarized"] == null)
			{
				DataColumn newPolarizedColumn = new DataColumn("jbIsPolarized", typeof(bool));
				m_WorkingDataSet.Tables["Jobs"].Columns.Add(newPolarizedColumn);
				foreach (DataRow row in m_WorkingDataSet.Tables["Jobs"].Rows)
				{
					row["jbIsPolarized"] = false;
				}
			}
		}

		private void tc_ProgressChanged(ProgressChangedArgs args)
		{
			if (ProgressChanged != null)
			{
				ProgressChanged(args);
			}
		}
		
		/// <summary>
		/// Event handler for progress changes.
		/// </summary>
		public event ProgressChangedHandler ProgressChanged;

		/// <summary>
		/// Helper to fire the event
		/// </summary>
		/// <param name="progress"></param>
		/// <param name="message"></param>
		private void OnProgressChange(float progress, string message)
		{
			if (ProgressChanged != null)
			{
				ProgressChangedArgs args = new ProgressChangedArgs(progress, message);
				ProgressChanged(args);
			}
		}

		/// <summary>
		/// Update the Tolerance tables and its references
		/// </summary>
		private void UpdateTarTol()
		{
			// get a local handle to the keysync object so we don't have to look up every pass through
			// the loop
			KeySync sync = m_keySync;

			// we need the table index number for the Colors table because we are going to be
			// referencing it in the loop below:
			// table index numbers don't change
			int c = m_WorkingDataSet.Tables.IndexOf("Colors");

			foreach (DataRow row in m_WorkingDataSet.Tables["TarTols"].Rows)
			{
				// Attribute keys are resolved against the local Attributes table by type and
				// status, not through KeySync.
				row["ttattID"] = GetAttributeKey((int)row["ttattID"]);
				row["ttcoID"] = sync.GetKey(c, (int)row["ttcoID"], "coID");
			}

			// execute the tartol updates
			m_transfer.DATarTol.Update(m_WorkingDataSet);
		}

		/// <summary>
		/// Update the Patches table and its references
		/// </summary>
		private void UpdatePatches()
		{
			// get a local handle to the keysync object so we don't have to look up every pass through
			// the loop
			KeySync sync = m_keySync;

			// we need the table id for ColorBars table because we are going to be referencing
			// it by name in the loop below:
			// table index numbers don't change
			int cb = m_WorkingDataSet.Tables.IndexOf("ColorBars");

			foreach (DataRow row in m_WorkingDataSet.Tables["Patches"].Rows)
			{
				// get the key of the row being updated from the non-updated source table
				int oldCbKey = (int)row["pchcbID"];

				// use the other function methods of the keysync object to translate the key.  the Offsets being
				// calculated below are the numeric difference between the key of the row we're changing and that
				// of an existing row in another data set.  we use this value to 1)update column values whose values
				// need to "point" to a new row, and 2) update any table records that refer to the current (changed)
				// row as a reference, thus ensuring integrity of the data we've imported.
				int newCbKey = sync.GetKey(cb, oldCbKey, "cbID");

				// update the value.
				row["pchcbID"] = newCbKey;
			}

			// update the Patches table with the key references
			m_transfer.DAPatches.Update(m_WorkingDataSet);
		}

		/// <summary>
		/// Update the ProjectSheetSides table and its references
		/// </summary>
		private void UpdateProjectSheetSides()
		{
			// get a local handle to the keysync object so we don't have to look up
			// every pass through the loop
			KeySync sync = m_keySync;

			// we need the table id for [SheetSides] table because we are going to be
			// referencing it by name in the loop below:
			// table index numbers don't change
			int ss = m_WorkingDataSet.Tables.IndexOf("SheetSides");
			int p = m_WorkingDataSet.Tables.IndexOf("Projects");

			foreach (DataRow row in m_WorkingDataSet.Tables["ProjectSheetSides"].Rows)
			{
				// get the key of the row being updated from the non-updated source table
				int oldKey = (int)row["pssssID"];

				// use the other function methods of the keysync object to translate the key.
				int newSSkey = sync.GetKey(ss, oldKey, "ssID");
				
				// update the value.
				row["pssssID"] = newSSkey;

				oldKey = (int)row["psspjID"];
				// use the other function methods of the keysync object to translate the key.
				int newProjectKey = sync.GetKey(p, oldKey, "pjID");
				// update the value.
				row["psspjID"] = newProjectKey;
			}

			// update the ProjectSheetSides table with the key references
			m_transfer.DaProjectSheetSides.Update(m_WorkingDataSet);
		}

		/// <summary>
		/// Helper to unconditionally create a new ZoneAverage table for copying limited single-attribute
		/// records from the target table to a result table.
		/// </summary>
		/// <returns>A table with a single copy of the ZoneAverage columns and columns for each attribute.</returns>
		private static DataTable UpdateZoneAveragesTable(DataTable table, bool createAll)
		{
			// Rows are cleared first, because the column changes that follow would not fit the old
			// rows.
			table.Rows.Clear();

			if (createAll)
			{
				table.Columns.Clear();

				DataColumn col1 = table.Columns.Add("zazoID", typeof(int));
				DataColumn col2 = table.Columns.Add("zacoID", typeof(int));
				table.PrimaryKey = new DataColumn[] { col1, col2 };
			}
			else
			{
				// On the reuse path the key columns stay first and the two old per-attribute
				// columns are removed. The added columns must follow the same order as the values
				// in the merged rows.
				table.Columns.Remove("zaattID");
				table.Columns.Remove("zaActual");
			}
			
			table.Columns.Add("zaDensity", typeof(decimal));
			table.Columns.Add("zaDotGain", typeof(decimal));
			table.Columns.Add("zaTrapping", typeof(decimal));
			table.Columns.Add("zaPrintContrast", typeof(decimal));
			table.Columns.Add("zaHueError", typeof(decimal));
			table.Columns.Add("zaGrayBalance", typeof(decimal));
			table.Columns.Add("zaGrayness", typeof(decimal));
			table.Columns.Add("zaBrightness", typeof(decimal));
			table.Columns.Add("zaL", typeof(decimal));
			table.Columns.Add("zaA", typeof(decimal));
			table.Columns.Add("zaB", typeof(decimal));

			return table;
		}

		/// <summary>
		/// Update the ZoneAverages table and its references
		/// </summary>
		private void UpdateZoneAverages()
		{
			// get a local handle to the keysync object so we don't have to look up
			// every pass through the loop
			KeySync sync = m_keySync;

			DataTable firstTable = m_WorkingDataSet.Tables["ZoneAverages"];
			DataRowCollection rowColl = firstTable.Rows;
			if (firstTable.Columns.Contains("zaattID"))
			{
				// support the transition from AIM 2.x zone averages

				// build a new table that gets the attribute columns merges
				DataTable mergedTable = new DataTable("ZoneAverages");
				// This is the older layout, with one row per zone, color and attribute. The rows
				// are folded into one row per zone and color, with a column per attribute, keyed
				// on (zazoID, zacoID).
				mergedTable = DataTransferModel.UpdateZoneAveragesTable(mergedTable, true);

				// iterate over single-column rows
				foreach (DataRow row in rowColl)
				{
					EAttributeType attrType = GetAttributeType((int)row["zaattID"]);
					double value = double.NaN;
					bool hasValue = false;
					if (row["zaActual"] != System.DBNull.Value)
					{
						hasValue = true;
						value = (double)row["zaActual"];

						// resolution of the table field: a larger value skips this row alone
						if (value > 99999.9999)
							continue;
					}

					DataRow mergedRow;
					// this allows us to create new records when merged.ks
					if (!mergedTable.Rows.Contains(new object[] { row["zazoID"], row["zacoID"] }))
					{
						// There are 13 values: the two key columns, then 11 nulls, matching the
						// order of the attribute columns added in UpdateZoneAveragesTable.
						mergedRow = mergedTable.Rows.Add( new object[] { row["zazoID"], row["zacoID"], DBNull.Value,
							DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value,
							DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value,DBNull.Value});
					}
					else
					{
						mergedRow = mergedTable.Rows.Find(new object[] {row["zazoID"], row["zacoID"]});	
					}

					object valueObject = System.DBNull.Value;
					if (hasValue)
						valueObject = System.Convert.ToDecimal(value);

					switch (attrType)
					{
						case EAttributeType.eAttrDensity:
							mergedRow["zaDensity"] = valueObject;
							break;
						case EAttributeType.eAttrPrintContrast:
							mergedRow["zaPrintContrast"] = valueObject;
							break;
						case EAttributeType.eAttrHueError:
							mergedRow["zaHueError"] = valueObject;
							break;
						case EAttributeType.eAttrGrayBalance:
							mergedRow["zaGrayBalance"] = valueObject;
							break;
						case EAttributeType.eAttrGrayness:
							mergedRow["zaGrayness"] = valueObject;
							break;
						case EAttributeType.eAttrBrightness:
							mergedRow["zaBrightness"] = valueObject;
							break;
						case EAttributeType.eAttrDotGain:
							mergedRow["zaDotGain"] = valueObject;
							break;
						case EAttributeType.eAttrink_L:
							mergedRow["zaL"] = valueObject;
							break;
						case EAttributeType.eAttrink_A:
							mergedRow["zaA"] = valueObject;
							break;
						case EAttributeType.eAttrink_B:
							mergedRow["zaB"] = valueObject;
							break;
						case EAttributeType.eAttrTrapping:
							mergedRow["zaTrapping"] = valueObject;
							break;
						case EAttributeType.eAttrDeltaE:
						case EAttributeType.eAttrDeltaL:
						case EAttributeType.eAttrDeltaA:
						case EAttributeType.eAttrDeltaB:
							// no zone average column for these attributes
							break;
						default:
							// An attribute type with no column and no explicit skip aborts the
							// import.
							throw new System.ApplicationException(string.Format("Invalid attribute: {0}", attrType));
					}
				}

				// finally, replace the source dataset with the resulting merged table
				DataTable primaryTable = UpdateZoneAveragesTable(m_WorkingDataSet.Tables["ZoneAverages"], false);
				foreach (DataRow row in mergedTable.Rows)
				{
					primaryTable.Rows.Add(row.ItemArray);
				}
			}

			int oldKey;
			int c = m_WorkingDataSet.Tables.IndexOf("Colors");

			int z = m_WorkingDataSet.Tables.IndexOf("Zones");

			// Remapping runs after any merge, so it applies to both old and new layouts.
			foreach (DataRow row in m_WorkingDataSet.Tables["ZoneAverages"].Rows)
			{
				// get the key of the row being updated from the non-updated source table
				oldKey = (int)row["zacoID"];

				// use the other function methods of the keysync object to translate the key.  the Offsets being
				// calculated below are the numeric difference between the key of the row we're changing and that
				// of an existing row in another data set.  we use this value to 1)update column values whose values
				// need to "point" to a new row, and 2) update any table records that refer to the current (changed)
				// row as a reference, thus ensuring integrity of the data we've imported.
				int newKey = sync.GetKey(c, oldKey, "coID");

				// update the value.
				row["zacoID"] = newKey;

				oldKey = (int)row["zazoID"];
				newKey = sync.GetKey(z, oldKey, "zoID");
				row["zazoID"] = newKey;
			}

			// added 3/15/07: need to update ZoneAverages table to add new data columns
			CheckAndAddColumn("ZoneAverages", "zaG7NeutralDensity", typeof(decimal));
			CheckAndAddColumn("ZoneAverages", "zaG7DeltaEAB", typeof(decimal));

			// update the ZoneAverages table with the key references
			m_transfer.DAZoneAverages.Update(m_WorkingDataSet);
		}

		/// <summary>
		/// Update the SheetNumbers table and its references
		/// </summary>
		private void UpdateSheetNumbers()
		{
			// get a local handle to the keysync object so we don't have to look up every pass through
			// the loop
			KeySync sync = m_keySync;

			// we need the table ids for SheetSides and Sheets tables because we are going to be referencing
			// them by name in the loop below:
			// table index numbers don't change
			int ss = m_WorkingDataSet.Tables.IndexOf("SheetSides");
			int sh = m_WorkingDataSet.Tables.IndexOf("Sheets");

			foreach (DataRow row in m_WorkingDataSet.Tables["SheetNumbers"].Rows)
			{
				// get the key of the row being updated from the non-updated source table
				int oldKey = (int)row["snssID"];

				// use the other function methods of the keysync object to translate the key.  the Offsets being
				// calculated below are the numeric difference between the key of the row we're changing and that
				// of an existing row in another data set.  we use this value to 1)update column values whose values
				// need to "point" to a new row, and 2) update any table records that refer to the current (changed)
				// row as a reference, thus ensuring integrity of the data we've imported.
				int newSsKey = sync.GetKey(ss, oldKey, "ssID");

				// update the value.
				row["snssID"] = newSsKey;

				oldKey = (int)row["snshID"];
				int newShKey = sync.GetKey(sh, oldKey, "shID");
				row["snshID"] = newShKey;
			}

			// update the SheetNumbers table with the key references
			m_transfer.DASheetNumbers.Update(m_WorkingDataSet);
		}

		/// <summary>
		/// Update the ProjectNotes table and its references
		/// </summary>
		private void UpdateProjectNotes()
		{
			// we need to ensure there is one project to which the notes can be assigned.
			// we're guaranteed only one project, but we don't know its key a priori, so
			// read it from the projects table.
			if (m_WorkingDataSet.Tables["Projects"].Rows.Count != 1)
			{
				throw new System.ApplicationException("Expecting only 1 project row");
			}

			// This takes the first column as the project key. It is read after the Projects
			// update, so it holds the stored key.
			int projectKey = (int)m_WorkingDataSet.Tables["Projects"].Rows[0][0];
	
			foreach (DataRow row in m_WorkingDataSet.Tables["ProjectNotes"].Rows)
			{
				// our notes table "supports" multiple projects, but in this case we know
				// there is only one project (sheet) record.  so we should update all the
				// existing note rows (1 or more) with the new project key.
				row["pnpjID"] = projectKey;
			}
			// the calling method does the full or partial table update
		}

		/// <summary>
		/// Update the Projects table and its references
		/// </summary>
		private void UpdateProjects(int jobKey, int pressKey)
		{
			// get a local handle to the keysync object so we don't have to look up every pass through
			// the loop
			KeySync sync = m_keySync;

			// we need the table id for CurrentProfilingTargets table because we are going to be referencing
			// it by name in the loop below:
			// table index numbers don't change
			int profTargetIndex = m_WorkingDataSet.Tables.IndexOf("CurrentProfilingTargets");

			bool hasProfilingTargetID = this.CheckHasProfilingTargetIDColumn();

			foreach (DataRow row in m_WorkingDataSet.Tables["Projects"].Rows)
			{
				// update non-key fields
				row["pjjbID"] = jobKey;
				row["pjprID"] = pressKey;

				if (hasProfilingTargetID)
				{
					int oldProfTargetKey = (int)row["pjProfilingTargetID"];

					// -1 marks a project with no profiling target and is kept as it is, not
					// remapped.
					if (oldProfTargetKey != -1)
					{
						row["pjProfilingTargetID"] = sync.GetKey(profTargetIndex, oldProfTargetKey, "pftgID");
					}
				}
				else
				{
					// In older files the column was just added and is empty; -1 marks "no target"
					// so the column is never left null.
					row["pjProfilingTargetID"] = -1;
				}
			}
		}

		private bool CheckHasProfilingTargetIDColumn()
		{
			// The column is added when missing, so the loop below can always write to it. The
			// return value tells whether the file already had it.
			bool hasID = m_WorkingDataSet.Tables["Projects"].Columns["pjProfilingTargetID"] != null;
			if (!hasID)
			{
				DataColumn profTargetIDColumn = new DataColumn("pjProfilingTargetID", typeof(int));
				m_WorkingDataSet.Tables["Projects"].Columns.Add(profTargetIDColumn);
			}
			return hasID;
		}

		/// <summary>
		/// Update the MeasuredPatches table and its references
		/// </summary>
		private void UpdateMeasuredPatches()
		{
			// get a local handle to the keysync object so we don't have to look up every pass through
			// the loop
			KeySync sync = m_keySync;

			// we need the table ids for Zones, Patches and ColorData tables because we are going to be referencing
			// them by name in the loop below:
			// table index numbers don't change
			int zo = m_WorkingDataSet.Tables.IndexOf("Zones");
			int pch = m_WorkingDataSet.Tables.IndexOf("Patches");
			int cd = m_WorkingDataSet.Tables.IndexOf("ColorData");

			foreach (DataRow row in m_WorkingDataSet.Tables["MeasuredPatches"].Rows)
			{
				// get the key of the row being updated from the non-updated source table
				int oldKey = (int)row["mpchZoID"];

				// use the other function methods of the keysync object to translate the key.  the Offsets being
				// calculated below are the numeric difference between the key of the row we're changing and that
				// of an existing row in another data set.  we use this value to 1)update column values whose values
				// need to "point" to a new row, and 2) update any table records that refer to the current (changed)
				// row as a reference, thus ensuring integrity of the data we've imported.
				int newZoKey = sync.GetKey(zo, oldKey, "zoID");

				// update the value.
				row["mpchZoID"] = newZoKey;

				// The key column can be Int32 or Int64. Detect the data type
				// and call the matching overload of GetKey().
				if (row["mpchpchID"].GetType() == typeof(Int32))
				{
					oldKey = (Int32)row["mpchpchID"];
					int newMpchPchKey = sync.GetKey(pch, oldKey, "pchID");
					row["mpchpchID"] = newMpchPchKey;
				}
				else
				{
					long oldLongKey = (long)row["mpchpchID"];
					row["mpchpchID"] = sync.GetKey(pch, oldLongKey, "pchID");
				}

				oldKey = (int)row["mpchcodID"];
				int newMpchCodKey = sync.GetKey(cd, oldKey, "codID");
				row["mpchcodID"] = newMpchCodKey;
			}

			// update the MeasuredPatches table with the key references
			m_transfer.DAMeasuredPatches.Update(m_WorkingDataSet);
		}

		/// <summary>
		/// Update the Zones table and its references
		/// </summary>
		private void UpdateZones()
		{	
			// get a local handle to the keysync object so we don't have to look up every pass through
			// the loop
			KeySync sync = m_keySync;

			int sh = m_WorkingDataSet.Tables.IndexOf("Sheets");

			foreach (DataRow row in m_WorkingDataSet.Tables["Zones"].Rows)
			{
				// get the key of the row being updated from the non-updated source table
				int oldKey = (int)row["zoshID"];

				// use the other function methods of the keysync object to translate the key.  the Offsets being
				// calculated below are the numeric difference between the key of the row we're changing and that
				// of an existing row in another data set.  we use this value to 1)update column values whose values
				// need to "point" to a new row, and 2) update any table records that refer to the current (changed)
				// row as a reference, thus ensuring integrity of the data we've imported.
				int newShKey = sync.GetKey(sh, oldKey, "shID");

				// update the value.
				row["zoshID"] = newShKey;
			}

			m_transfer.DAZones.Update(m_WorkingDataSet);
		}

		/// <summary>
		/// Update the InkWell table and its references. 
		/// </summary>
		private void UpdateInkWells()
		{
			// added 4/12/07: spectroproof data written over an old machine will not have iwIsSelectedForMakeOK column
			// if not, then set all true where ssOKshid is not null and iwcoID is not null.
			// but if there is a value for the new column, then we don't want to overwrite with the results of the old formula

			// get a local handle to the keysync object so we don't have to look up every pass through
			// the loop
			KeySync sync = m_keySync;

			// we need the table ids for SheetSides and Colors tables because we are going to be referencing
			// them by name in the loop below:
			// table index numbers don't change
			int ss = m_WorkingDataSet.Tables.IndexOf("SheetSides");
			int co = m_WorkingDataSet.Tables.IndexOf("Colors");

			bool hasIsSelectedForMakeOK = this.CheckHasIsSelectedForMakeOKColumn();

			foreach (DataRow row in m_WorkingDataSet.Tables["InkWells"].Rows)
			{
				// get the key of the row being updated from the non-updated source table
				int oldKey = (int)row["iwssID"];

				// use the other function methods of the keysync object to translate the key.  the Offsets being
				// calculated below are the numeric difference between the key of the row we're changing and that
				// of an existing row in another data set.  we use this value to 1)update column values whose values
				// need to "point" to a new row, and 2) update any table records that refer to the current (changed)
				// row as a reference, thus ensuring integrity of the data we've imported.
				int newSsKey = sync.GetKey(ss, oldKey, "ssID");

				// update the value.
				row["iwssID"] = newSsKey;

				// update is selected for make ok value
				if (!hasIsSelectedForMakeOK)
				{
					// Only files without the column get a derived value: true when the side has an
					// OK sheet and the well has a color. Values already in the file are kept.
					this.SetIsSelectedForMakeOKFromSheetSide(newSsKey, row);
				}

				if (!Convert.IsDBNull(row["iwcoID"]))
				{
					oldKey = (int)row["iwcoID"];
					
					int newCoKey = sync.GetKey(co, oldKey, "coID");
	
					row["iwcoID"] = newCoKey;
				}
			}

			m_transfer.DAInkWells.Update(m_WorkingDataSet);
		}

		/// <summary>
		/// Update the InkWellKeysOffStatus to replace the old SheetSide ID with the new SheetSide ID
		/// </summary>
		private void UpdateInkWellKeysOffStatus()
		{
			DataTable keysOffStatusTable = m_WorkingDataSet.Tables["InkWellKeysOffStatus"];
			// Older files may not have this table, in which case there is nothing to remap.
			if (keysOffStatusTable != null)
			{
				KeySync sync = m_keySync;

				// we need the table id for SheetSides table because we are going to be referencing
				// it by name in the loop below:
				// table index numbers don't change
				int ss = m_WorkingDataSet.Tables.IndexOf("SheetSides");

				foreach (DataRow row in keysOffStatusTable.Rows)
				{
					// get the key of the row being updated from the non-updated source table
					int oldKey = (int)row["iwksiwssID"];

					// use the other function methods of the keysync object to translate the key.  the Offsets being
					// calculated below are the numeric difference between the key of the row we're changing and that
					// of an existing row in another data set.  we use this value to 1)update column values whose values
					// need to "point" to a new row, and 2) update any table records that refer to the current (changed)
					// row as a reference, thus ensuring integrity of the data we've imported.
					int newSsKey = sync.GetKey(ss, oldKey, "ssID");

					// update the value.
					row["iwksiwssID"] = newSsKey;
				}

				m_transfer.DAInkWellKeysOffStatus.Update(m_WorkingDataSet);
			}
		}

		/// <summary>
		/// Determine if we have an isSelectedForMakeOKColumn - if not - add it.
		/// </summary>
		/// <remarks>As of Performance 6.1 we renamed the isSelectedForMakeOK column in InkWells to be
		/// iwIsSelectedForMakeOK, so we need to be consistent about whether or not we are getting the new or
		/// old column.</remarks>
		/// <returns>Returns true if we already have the new column, false if not.</returns>
		private bool CheckHasIsSelectedForMakeOKColumn()
		{
			bool hasIsSelectedForMakeOK = m_WorkingDataSet.Tables["InkWells"].Columns["iwIsSelectedForMakeOK"] != null;
			if (!hasIsSelectedForMakeOK)
			{
				DataColumn newColumn = new DataColumn("iwIsSelectedForMakeOK", typeof(bool));
				m_WorkingDataSet.Tables["InkWells"].Columns.Add(newColumn);
			}
			return hasIsSelectedForMakeOK;
		}

		private void SetIsSelectedForMakeOKFromSheetSide(int newSSID, System.Data.DataRow row)
		{
			// look up the sheet side from the table in the source dataset for the new sheet side id
			System.Data.DataRow[] rows = this.m_WorkingDataSet.Tables["SheetSides"].Select("ssID = " + newSSID);

			if (rows.Length != 1)
			{
				throw new ApplicationException(
					string.Format("Found {0} sheet side record(s) during data transfer update ink wells.  Expected 1.", rows.Length));
			}

			// ssOKshID was already remapped in UpdateSheetSides; only null versus non-null matters
			// here.
			bool hasOkShID = rows[0]["ssOKshID"] != System.DBNull.Value;
			bool hasCoID = row["iwcoID"] != System.DBNull.Value;
			row["iwIsSelectedForMakeOK"] = hasOkShID && hasCoID;
		}

		/// <summary>
		/// Update the SheetSides table and its references
		/// </summary>
		private void UpdateSheetSides()
		{
			// This must run before the loop, which reads ssStandardType on every row.
			this.CheckAndAddColumn("SheetSides", "ssStandardType", typeof(byte));

			// get a local handle to the keysync object so we don't have to look up every pass through
			// the loop
			KeySync sync = m_keySync;

			// we need the table ids for the referenced tables because we are going to be referencing
			// them by name in the loop below:
			// table index numbers don't change
			int cbIndex = m_WorkingDataSet.Tables.IndexOf("ColorBars");
			int coIndex = m_WorkingDataSet.Tables.IndexOf("Colors");
			int shIndex = m_WorkingDataSet.Tables.IndexOf("Sheets");
			int snIndex = m_WorkingDataSet.Tables.IndexOf("SheetNumbers");

			foreach (DataRow ssRow in m_WorkingDataSet.Tables["SheetSides"].Rows)
			{
				// all the top and bottom bar keys are now in the same table
				if (!Convert.IsDBNull(ssRow["sscbIDTop"]))
				{
					int oldCbTopKey = (int)ssRow["sscbIDTop"];
					int newCbTopKey = sync.GetKey(cbIndex, oldCbTopKey, "cbID");
					ssRow["sscbIDTop"] = newCbTopKey;
				}

				if (!Convert.IsDBNull(ssRow["sscbIDBottom"]))
				{
					int oldCbBottomKey = (int)ssRow["sscbIDBottom"];
					int newCbBottomKey = sync.GetKey(cbIndex, oldCbBottomKey, "cbID");
					ssRow["sscbIDBottom"] = newCbBottomKey;
				}

				if (!Convert.IsDBNull(ssRow["sscoPaperID"]))
				{
					int oldCoKey = (int)ssRow["sscoPaperID"];
					int newCoKey = sync.GetKey(coIndex, oldCoKey, "coID");
					ssRow["sscoPaperID"] = newCoKey;
				}

				if (!Convert.IsDBNull(ssRow["ssOKshID"]))
				{
					int oldShKey = (int)ssRow["ssOKshID"];
					int newShKey = sync.GetKey(shIndex, oldShKey, "shID");
					ssRow["ssOKshID"] = newShKey;
				}

				// The column added above is empty for older files, so each empty row falls back to
				// the primary standard type.
				if (Convert.IsDBNull(ssRow["ssStandardType"]))
				{
					// for legacy data where this column may not exist
					ssRow["ssStandardType"] = EStandardType.ePrimary;
				}

				// this should remain optional - for some reason some data does not reference sheetnumbers
				// even if the exported data set is setup to export sheet numbers.
				try
				{
					// A sheet side with no SheetNumbers entry raises KeyNotFoundException. That is
					// caught, and the side keeps its own ssID.
					int oldSsKey = (int)ssRow["ssID"];
					int newSsKey = sync.GetKey(snIndex, oldSsKey, "snssID");
					ssRow["ssID"] = newSsKey;
				}
				catch (KeyNotFoundException)
				{
				}
			}

			m_transfer.DASheetSides.Update(m_WorkingDataSet);
		}

		/// <summary>
		/// Update the Colors table and its references
		/// </summary>
		private void UpdateColors(int jobKey)
		{
			// ColorData must be stored before Colors, because the cocodID remap below needs the
			// keys ColorData was given.
			this.UpdateColorData();

			// get a local handle to the keysync object so we don't have to look up every pass through
			// the loop
			KeySync sync = m_keySync;
			
			// The ColorTypes rows from the file are replaced with the local database's rows, so
			// GetNewColorTypeKey can match positions against the unmodified copy in KeySync.
			m_WorkingDataSet.Tables["ColorTypes"].Clear();
			m_transfer.DAColorTypes.Fill(m_WorkingDataSet);

			// we need the table id for Colors table because we are going to be referencing
			// it by name in the loop below:
			// table index numbers don't change
			int co = m_WorkingDataSet.Tables.IndexOf("Colors");

			// because Colors table has foreign keys to itself, we should update these foreign keys after updating colors.
			DataTable dataTable = m_WorkingDataSet.Tables[co];

			int cd = m_WorkingDataSet.Tables.IndexOf("ColorData");

			foreach (DataRow row in dataTable.Rows)
			{
				try
				{
					// Updates based on the new job key does not need to happen in the following foreach loop
					// because the job key will always be updated with the job table.
					row["cojbID"] = jobKey;

					if (row["cocodID"] != System.DBNull.Value )
					{
						int oldColorDataKey = (int)row["cocodID"];
						int newColorDataKey = sync.GetKey(cd, oldColorDataKey, "codID");
						row["cocodID"] = newColorDataKey;
					}
				}
				catch (InvalidCastException)
				{
				}
			}

			CheckAndAddColumn("Colors", "coStandardType", typeof(byte));

			// execute update
			m_transfer.DAColors.Update(m_WorkingDataSet);

			// Colors is reloaded from the database for the new job, so the rows carry the keys the
			// database just assigned. The self-references coID1..coID3 can then be remapped
			// against those keys and written in a second update.
			m_WorkingDataSet.Tables["Colors"].Clear();
			m_transfer.DAColors.SelectCommand.Parameters[0].Value = jobKey;
			m_transfer.DAColors.Fill(m_WorkingDataSet);

			foreach (DataRow row in m_WorkingDataSet.Tables["Colors"].Rows)
			{
				try
				{
					// A null coID1 reads back as DBNull, which fails the int cast; the empty catch
					// skips such rows, so only linked colors are remapped. The same holds for
					// coID2 and coID3 below.
					int oldCoKey1 = (int)row["coID1"];
					int newCoKey1 = m_keySync.GetKey(co, oldCoKey1, "coID");
					row["coID1"] = newCoKey1;
				}
				catch (InvalidCastException)
				{
				}

				try
				{
					int oldCoKey2 = (int)row["coID2"];
					int newCoKey2 = m_keySync.GetKey(co, oldCoKey2, "coID");

					row["coID2"] = newCoKey2;
				}
				catch (InvalidCastException)
				{
				}

				try
				{
					int oldCoKey3 = (int)row["coID3"];
					int newCoKey3 = m_keySync.GetKey(co, oldCoKey3, "coID");

					row["coID3"] = newCoKey3;
				}
				catch (InvalidCastException)
				{
				}

				row["cocotID"] = this.GetNewColorTypeKey((int)row["cocotID"]);
			}

			m_transfer.DAColors.Update(m_WorkingDataSet);

			// The table is reloaded once more so that later steps see the final stored Colors
			// rows.
			m_WorkingDataSet.Tables["Colors"].Clear();
			m_transfer.DAColors.SelectCommand.Parameters[0].Value = jobKey;
			m_transfer.DAColors.Fill(m_WorkingDataSet);
		}

		/// <summary>
		/// Update the ColorData table and its references
		/// </summary>
		private void UpdateColorData()
		{
			int cd = m_WorkingDataSet.Tables.IndexOf("ColorData");

			// Older files keep the spectral ids on ColorData. These are moved onto
			// ColorSpectralData before ColorData is saved, because the csdID columns are dropped
			// from ColorData here.
			this.UpdateSpectralToDataID(cd);

			m_transfer.DAColorData.Update(m_WorkingDataSet);

			// The spectral rows now point at ColorData by its file key, so they are remapped to
			// the stored keys before being saved.
			foreach (DataRow row in m_WorkingDataSet.Tables["ColorSpectralData"].Rows)
			{
				int oldCodKey = (int)row["csdcodID"];
				int newCodKey = this.m_keySync.GetKey(cd, oldCodKey, "codID");
				row["csdcodID"] = newCodKey;
			}

			m_transfer.DAColorSpectralData.Update(m_WorkingDataSet);
		}

		/// <summary>
		/// Move ColorSpectralData IDs to their correct column in ColorData.
		/// </summary>
		/// <param name="iColorDataTableIndex"></param>
		private void UpdateSpectralToDataID(int iColorDataTableIndex)
		{
			DataTable codTable = m_WorkingDataSet.Tables[iColorDataTableIndex];
			if (codTable.Columns.Contains("csdID"))
			{
				int colorSpectralDataTableIndex = m_WorkingDataSet.Tables.IndexOf("ColorSpectralData");
				DataTable colorSpectralDataTable = m_WorkingDataSet.Tables[colorSpectralDataTableIndex];
				// The polarized and D65 ids are handled only when csdPolID is present. Both are
				// then assumed to exist together, since both are removed below.
				bool hasPolarized = codTable.Columns.Contains("csdPolID");

				this.CheckAndAddColumn("ColorSpectralData", "csdcodID", typeof(System.Int32));
				this.CheckAndAddColumn("ColorSpectralData", "csdType", typeof(System.Byte));
	
				// for each colorData row, set the dependent spectral rows up to have a reference to it
				foreach (DataRow codRow in codTable.Rows)
				{
					// all colorData rows should have a spectral, but even if the column allowed DBNull - which it won't
					// just skip the UPDATE
					this.UpdateSpectralToDataID(codRow, colorSpectralDataTable, "csdID", 0);

					if (hasPolarized)
					{
						// Each spectral row gets a type from the column it came from: 0 for csdID,
						// 2 for csdPolID and 1 for csdD65ID.
						this.UpdateSpectralToDataID(codRow, colorSpectralDataTable, "csdPolID", 2);
						this.UpdateSpectralToDataID(codRow, colorSpectralDataTable, "csdD65ID", 1);
					}
				}

				// lose the spectral data id columns in the ColorData table
				codTable.Columns.Remove("csdID");

				if (hasPolarized)
				{
					codTable.Columns.Remove("csdPolID");
					codTable.Columns.Remove("csdD65ID");
				}
			}
		}

		/// <summary>
		/// Update colorspectraldata rows to set new colordata columns
		/// </summary>
		/// <param name="row"></param>
		private void UpdateSpectralToDataID(DataRow row, DataTable colorSpectralDataTable, string spectralIdColumnName, int csdTypeToSet)
		{
			if (row[spectralIdColumnName] != System.DBNull.Value)
			{
				DataRow colSpecRow = this.FindSpectralRowByID(colorSpectralDataTable, Convert.ToInt32(row[spectralIdColumnName]));
				colSpecRow["csdcodID"] = row["codID"];
				colSpecRow["csdType"] = csdTypeToSet;
			}
		}

		private System.Data.DataRow FindSpectralRowByID(System.Data.DataTable colorSpectralDataTable, int id)
		{
			foreach (DataRow row in colorSpectralDataTable.Rows)
			{
				if (System.Convert.ToInt32(row["csdID"]) == id)
				{
					return row;
				}
			}
			// A spectral id with no matching row aborts the import, and the surrounding
			// transaction is rolled back.
			throw new System.ApplicationException("Could not find matching spectral row for color data.");
		}

		/// <summary>
		/// Add a new column to be able to transfer screening data to a 6.x dataset
		/// </summary>
		private void CheckAndAddColumn(string tableName, string colName, System.Type type)
		{
			if (m_WorkingDataSet.Tables[tableName].Columns[colName] == null)
			{
				DataColumn newColumn = new DataColumn(colName, type);
				m_WorkingDataSet.Tables[tableName].Columns.Add(newColumn);
			}
		}

		/// <summary>
		/// Determine if we have the new color data columns from 7.4 - if not, add them.
		/// </summary>
		private void CheckHasPolarizedAndD65Columns()
		{
			this.CheckAndAddColumn("ColorData", "csdPolID", typeof(System.Int32));
			this.CheckAndAddColumn("ColorData", "csdD65ID", typeof(System.Int32));
		}

		/// <summary>
		/// Update the current profiling targets and spot colors tables, and update key references to the targets table.
		/// </summary>
		private void UpdateCurrentProfilingSpotColors()
		{
			// Targets are stored first, so the spot colors' pfclTargetFID can be remapped to the
			// new keys.
			this.m_transfer.DACurrentProfilingTargets.Update(this.m_WorkingDataSet);

			KeySync sync = m_keySync;

			// Update the key reference to the current profiling targets
			if (this.m_WorkingDataSet.Tables.Contains("CurrentProfilingSpotColors"))
			{
				int spotColorsIndex = this.m_WorkingDataSet.Tables.IndexOf("CurrentProfilingSpotColors");
				DataTable spotColorsTable = this.m_WorkingDataSet.Tables[spotColorsIndex];
				int targetsIndex = this.m_WorkingDataSet.Tables.IndexOf("CurrentProfilingTargets");

				foreach (DataRow row in spotColorsTable.Rows)
				{
					try
					{
						if (row["pfclTargetFID"] != System.DBNull.Value)
						{
							int oldProfTargetKey = (int)row["pfclTargetFID"];
							row["pfclTargetFID"] = sync.GetKey(targetsIndex, oldProfTargetKey, "pftgID");
						}
					}
					catch (InvalidCastException)
					{
					}
				}

				// Simply update... profiling spot color will not be cleared.
				this.m_transfer.DACurrentProfilingSpotColors.Update(this.m_WorkingDataSet);
			}
		}

		/// <summary>
		/// Update the intellitrax profiling table - but only the projects/jobs/pressid reference information -
		/// we don't store the profiling data to the .dat file so we can only update the references to our local
		/// job/project/press info.
		/// </summary>
		private void UpdateProfilingTargetTablesReferencingProj()
		{
			// we need to ensure there is one project to which the notes can be assigned.
			// we're guaranteed only one project, but we don't know its key a priori, so
			// read it from the projects table.
			if (this.m_WorkingDataSet.Tables["Projects"].Rows.Count != 1)
			{
				throw new System.ApplicationException("Expecting only 1 project row");
			}

			int projectKey = (int)this.m_WorkingDataSet.Tables["Projects"].Rows[0][0];

			// These profiling tables appear only in newer files, so each one is processed only
			// when it is present.
			if (this.m_WorkingDataSet.Tables.Contains("CurrentProfilingEnvironment"))
			{
				foreach (DataRow row in this.m_WorkingDataSet.Tables["CurrentProfilingEnvironment"].Rows)
				{
					// our notes table "supports" multiple projects, but in this case we know
					// there is only one project (sheet) record.  so we should update all the
					// existing note rows (1 or more) with the new project key.
					row["pfevProjectFID"] = projectKey;
				}

				// Update CurrentProfilingEnvironment
				this.m_transfer.DACurrentProfilingEnvironment.Update(this.m_WorkingDataSet);
			}

			// v.7.0 option
			if (this.m_WorkingDataSet.Tables.Contains("CurrentProfilingOptions"))
			{
				foreach (DataRow row in this.m_WorkingDataSet.Tables["CurrentProfilingOptions"].Rows)
				{
					// our notes table "supports" multiple projects, but in this case we know
					// there is only one project (sheet) record.  so we should update all the
					// existing note rows (1 or more) with the new project key.
					row["pfopProjectFID"] = projectKey;
				}

				// Update CurrentProfilingOptions
				this.m_transfer.DACurrentProfilingOptions.Update(this.m_WorkingDataSet);
			}
		}

		/// <summary>
		/// Given a key in the source dataset (self.unmodified dataset) get the known row in the original ColorTypes table,
		/// and use the key value of the row at the same position in our *new dataset* for the updated table.
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		private int GetNewColorTypeKey(int key)
		{
			DataSet sourceSet = m_keySync.UnmodifiedDataSet;
			int unmodifiedRowIndex = -1;
			for (int i = 0; i < sourceSet.Tables["ColorTypes"].Rows.Count; i++)
			{
				int unmodifiedKey = (int)sourceSet.Tables["ColorTypes"].Rows[i][0];
				if (unmodifiedKey == key)
				{
					unmodifiedRowIndex = i;
					break;
				}
			}

			// This relies on ColorTypes holding the same rows in the same order in the file and in
			// the local database, since the row position is matched, not the key. If the key is
			// not found, the index stays -1 and the indexer throws.
			return (int)this.m_WorkingDataSet.Tables["ColorTypes"].Rows[unmodifiedRowIndex][0];
		}

		private EAttributeType GetAttributeType(int attID)
		{
			DataSet sourceSet = m_keySync.UnmodifiedDataSet;
			// This assumes exactly one attribute per id in the file; if there is none, rows[0]
			// throws and the import rolls back.
			DataRow[] rows = sourceSet.Tables["Attributes"].Select(string.Format("attID = {0}", attID));
			return (EAttributeType)rows[0]["attType"];
		}

		private int GetAttributeKey(int attID)
		{
			// our local table has to have the same attribute entry as their system (though not safe)
			DataSet sourceSet = m_keySync.UnmodifiedDataSet;

			DataRow[] rows = sourceSet.Tables["Attributes"].Select(string.Format("attID = {0}", attID));
			int attType = (int)rows[0]["attType"];
			int attStatus = (int)rows[0]["attStatus"];

			StringBuilder sb = new StringBuilder();
			sb.Append("Select attID from Attributes where ");
			sb.Append("attType = @attType ");
			sb.Append("And attStatus = @attStatus ");

			// The query must run on the import's connection and transaction, or it could block on,
			// or miss, rows written earlier in the same import.
			SqlCommand qryAttributes = new SqlCommand( sb.ToString(), m_transfer.conIntelliTrax, m_transfer.Transaction );
			qryAttributes.Parameters.AddWithValue("@attType", attType);
			qryAttributes.Parameters.AddWithValue("@attStatus", attStatus);

			object result = qryAttributes.ExecuteScalar();
			// A missing row or NULL becomes 0, so any id of 0 or less is treated as "not present
			// locally".
			int id = (result == null || result == DBNull.Value) ? 0 : (int)result;
			if (id > 0)
			{
				// found it... already in the local database
				return id;
			}

			// insert the row and return the ID of their record, using it to mark the record in the table
			DataRow newRow = m_WorkingDataSet.Tables["Attributes"].NewRow();
			newRow["attType"] = attType;
			newRow["attStatus"] = attStatus;
			m_WorkingDataSet.Tables["Attributes"].Rows.Add(newRow);
			// Only the new row is stored: the file's own attribute rows are new rows too, and would be
			// copied into this database as duplicates.
			m_transfer.DAAttributes.Update(new DataRow[] { newRow });
			return (int)newRow["attID"];
		}
		#region IDisposable Members

		/// <summary>
		/// Release any native resources held by the model
		/// </summary>
		public void Dispose()
		{
			// m_transfer is already disposed by the using blocks after a normal run; this covers a
			// model disposed mid-operation.
			if (m_transfer != null)
			{
				m_transfer.Dispose();
				m_transfer = null;
			}
		}

		#endregion
	}
}
