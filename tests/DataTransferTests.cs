using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using AlraLio.DataTransfer;
using ATSIICore;
using ImportExportTest;
using SqlServerStandIn;
using Xunit;

namespace AlraLio.DataTransfer.Tests
{
	/// <summary>
	/// Export and import through the SQL Server stand-in, on databases made from src/Schema.sql and
	/// example/SampleJob.sql, whose job 2 is the sample job.
	/// </summary>
	public class DataTransferTests : IDisposable
	{
		// The sample job's rows, each through its links, down to names and values that keys don't change.
		private const string SheetSidesOfJob = " JOIN ProjectSheetSides ON pssssID = ssID JOIN Projects ON psspjID = pjID JOIN Jobs ON pjjbID = jbID";
		/// <summary>
		/// Each query ends at Jobs so AssertSameLinks can append a WHERE on jbName. Selecting names
		/// and values instead of keys lets source and target rows match even though the import
		/// assigns new keys.
		/// </summary>
		private static readonly string[] s_linkQueries = {
			"SELECT pjName, prName, pftgName, pnText, pfevName, pfopName, pfclName FROM Projects JOIN Jobs ON pjjbID = jbID"
				+ " JOIN Presses ON pjprID = prID JOIN CurrentProfilingTargets ON pjProfilingTargetID = pftgID JOIN ProjectNotes ON pnpjID = pjID"
				+ " JOIN CurrentProfilingEnvironment ON pfevProjectFID = pjID JOIN CurrentProfilingOptions ON pfopProjectFID = pjID"
				+ " JOIN CurrentProfilingSpotColors ON pfclTargetFID = pftgID",
			"SELECT jnText, ntText FROM JobNotes JOIN Jobs ON jnjbID = jbID JOIN Notes ON ntjnID = jnID",
			"SELECT c.coName, codL, csdType, csdValues, cotName, l.coName, attType, attStatus, ttTolerance FROM Colors c JOIN Jobs ON c.cojbID = jbID"
				+ " JOIN ColorData ON c.cocodID = codID JOIN ColorSpectralData ON csdcodID = codID JOIN ColorTypes ON c.cocotID = cotID"
				+ " LEFT JOIN Colors l ON c.coID1 = l.coID LEFT JOIN TarTols ON ttcoID = c.coID LEFT JOIN Attributes ON ttattID = attID",
			"SELECT t.cbName, b.cbName, p.coName, shMemo, ssStandardType, iwNumber, w.coName, iwIsSelectedForMakeOK, iwksKeysOff FROM SheetSides"
				+ " LEFT JOIN ColorBars t ON sscbIDTop = t.cbID LEFT JOIN ColorBars b ON sscbIDBottom = b.cbID LEFT JOIN Colors p ON sscoPaperID = p.coID"
				+ " LEFT JOIN Sheets ON ssOKshID = shID JOIN InkWells ON iwssID = ssID LEFT JOIN Colors w ON iwcoID = w.coID"
				+ " JOIN InkWellKeysOffStatus ON iwksiwssID = ssID" + SheetSidesOfJob,
			"SELECT shMemo, snNumber, zoNumber, pchNumber, cbName, codL, zaDensity, zaDotGain, coName FROM Sheets JOIN Zones ON zoshID = shID"
				+ " LEFT JOIN MeasuredPatches ON mpchZoID = zoID LEFT JOIN Patches ON mpchpchID = pchID LEFT JOIN ColorBars ON pchcbID = cbID"
				+ " LEFT JOIN ColorData ON mpchcodID = codID LEFT JOIN ZoneAverages ON zazoID = zoID LEFT JOIN Colors ON zacoID = coID"
				+ " JOIN SheetNumbers ON snshID = shID JOIN SheetSides ON snssID = ssID" + SheetSidesOfJob };

		/// <summary>
		/// Seven counts come back as one row, so comparing this text before and after a rejected or
		/// failed import shows that none of these tables gained or lost rows.
		/// </summary>
		private const string RowCounts = "SELECT (SELECT COUNT(*) FROM Jobs), (SELECT COUNT(*) FROM Notes), (SELECT COUNT(*) FROM Projects),"
			+ " (SELECT COUNT(*) FROM Presses), (SELECT COUNT(*) FROM Sheets), (SELECT COUNT(*) FROM Colors), (SELECT COUNT(*) FROM Attributes)";

		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own folder and its
		/// database and job files never collide with another test's.
		/// </summary>
		private string m_folder = Path.Combine(Path.GetTempPath(), "DataTransferTests-" + Guid.NewGuid().ToString("N"));
		private List<SqlServer> m_servers = new List<SqlServer>();
		/// <summary>
		/// Every progress report from every Import call in the current test, in arrival order.
		/// </summary>
		private List<float> m_progress = new List<float>();

		public DataTransferTests()
		{
			Directory.CreateDirectory(m_folder);
		}

		public void Dispose()
		{
			// The servers are stopped first because their database files live inside m_folder,
			// which is then deleted recursively.
			foreach (SqlServer server in m_servers)
			{
				server.Dispose();
			}
			Directory.Delete(m_folder, true);
		}

		[Fact]
		public void ExportWritesTheJobAndNoOtherJob()
		{
			ImportExportFile file = ExportSampleJob(StartDatabase(true));

			List<string> counts = new List<string>();
			foreach (DataTable table in file.WorkingDataSet.Tables)
			{
				counts.Add(table.TableName + "=" + table.Rows.Count);
			}
			// The table order in the data set is part of the expected string, not only the counts.
			Assert.Equal("Jobs=1 JobNotes=2 Notes=2 Projects=1 ProjectNotes=1 Presses=1 ProjectSheetSides=2 SheetSides=2 SheetNumbers=2 Sheets=2"
				+ " Zones=3 ColorBars=2 Patches=3 ColorTypes=4 Colors=3 ColorData=4 ColorSpectralData=5 InkWells=3 InkWellKeysOffStatus=2"
				+ " ZoneAverages=3 MeasuredPatches=1 Attributes=3 TarTols=3 CurrentProfilingTargets=1 CurrentProfilingSpotColors=2"
				+ " CurrentProfilingEnvironment=1 CurrentProfilingOptions=1", string.Join(" ", counts.ToArray()));
			Assert.Equal("Sample Job", file.WorkingDataSet.Tables["Jobs"].Rows[0]["jbName"]);
			Assert.Equal(2, file.JobID);
		}

		[Fact]
		public void ImportStoresTheJobUnderNewKeysWithItsLinks()
		{
			string source = StartDatabase(true);
			string target = StartDatabase(false);
			// the first job note stored gets key 3, the old key of the second
			Query(target, "INSERT INTO Jobs (jbName) VALUES ('Other Job'); INSERT INTO JobNotes (jnjbID, jnText) VALUES (1, 'a'), (1, 'b')");

			Import(target, ExportSampleJob(source));

			Assert.Equal("2", Query(target, "SELECT jbID FROM Jobs WHERE jbName = 'Sample Job'"));
			AssertSameLinks(source, target, s_linkQueries);
			// the tolerances use two attributes, which the target lacked: each is added once
			Assert.Equal("2", Query(target, "SELECT COUNT(*) FROM Attributes"));
			// Only this test's single import fed m_progress; it must report more than twenty times
			// and end at 0.
			Assert.True(m_progress.Count > 20);
			Assert.Equal(0, m_progress[m_progress.Count - 1]);
		}

		[Fact]
		public void ImportOfAnExistingJobOrAFailurePartWayWritesNothing()
		{
			string source = StartDatabase(true);
			ImportExportFile file = ExportSampleJob(source);
			string before = Query(source, RowCounts);
			// Importing the export back into its own source database is refused as a duplicate
			// job.
			Assert.Throws<DuplicateJobException>(delegate { Import(source, file); });
			Assert.Equal(before, Query(source, RowCounts));

			// a spectral id with no spectral row fails after the job, its notes, press, sheets and
			// project are stored
			string target = StartDatabase(false);
			before = Query(target, RowCounts);
			// A fresh export overwrites job.dat. MakeOldLayout is applied so that ColorData
			// carries csdID, which is then pointed at a spectral id that no row has.
			file = ExportSampleJob(source);
			MakeOldLayout(file.WorkingDataSet);
			file.WorkingDataSet.Tables["ColorData"].Rows[0]["csdID"] = 999;
			Exception e = Assert.Throws<ApplicationException>(delegate { Import(target, file); });
			Assert.Equal("Could not find matching spectral row for color data.", e.Message);
			Assert.Equal(before, Query(target, RowCounts));
		}

		[Fact]
		public void ImportOfAnOlderLayoutDerivesTheMissingValues()
		{
			string source = StartDatabase(true);
			string target = StartDatabase(false);
			ImportExportFile file = ExportSampleJob(source);
			MakeOldLayout(file.WorkingDataSet);
			// a value beyond the column's resolution drops its own row and no later one
			DataTable averages = file.WorkingDataSet.Tables["ZoneAverages"];
			// The bad row goes in at index 0, ahead of row 1, whose zone and color it copies with
			// attribute 1 (density) and an out-of-range value. Query 4 then checks that the target
			// still holds the same density as the source.
			averages.Rows.InsertAt(averages.NewRow(), 0);
			averages.Rows[0].ItemArray = new object[] { averages.Rows[1]["zazoID"], averages.Rows[1]["zacoID"], 1, 100000.0 };

			Import(target, file);

			// With jbIsPolarized and pjProfilingTargetID absent, the target ends with False and
			// -1. Query 0 joins CurrentProfilingTargets through that id and is left out of the
			// comparison below.
			Assert.Equal("Sample Job False -1", Query(target, "SELECT jbName, jbIsPolarized, pjProfilingTargetID FROM Jobs JOIN Projects ON pjjbID = jbID"));
			// spectral rows typed by the ColorData column they came from, zone averages folded into one
			// row a zone and color, ink wells selected for the OK sheet where their side has one
			AssertSameLinks(source, target, new string[] { s_linkQueries[2], s_linkQueries[3], s_linkQueries[4] });
		}

		/// <summary>
		/// Turn an exported data set into the layout of older files.
		/// </summary>
		private static void MakeOldLayout(DataSet ds)
		{
			// Removes the columns the older layout lacks, so the import must derive their values.
			ds.Tables["Jobs"].Columns.Remove("jbIsPolarized");
			ds.Tables["InkWells"].Columns.Remove("iwIsSelectedForMakeOK");
			ds.Tables["Projects"].Columns.Remove("pjProfilingTargetID");

			// the spectral ids on ColorData: csdID (type 0), csdD65ID (type 1), csdPolID (type 2)
			DataTable colorData = ds.Tables["ColorData"];
			string[] spectralColumns = { "csdID", "csdD65ID", "csdPolID" };
			foreach (string column in spectralColumns)
			{
				colorData.Columns.Add(column, typeof(int));
			}
			foreach (DataRow spectral in ds.Tables["ColorSpectralData"].Rows)
			{
				// Each spectral row writes its csdID into the ColorData row whose codID matches
				// its csdcodID, in the column picked by csdType. For example, csdType 1 with csdID
				// 12 puts 12 in csdD65ID. The (byte) unbox works only if csdType is stored as
				// byte, and [0] throws when no ColorData row matches.
				colorData.Select("codID = " + spectral["csdcodID"])[0][spectralColumns[(byte)spectral["csdType"]]] = spectral["csdID"];
			}
			// With the link and type columns gone, the spectral rows are reachable only through
			// the ColorData id columns.
			ds.Tables["ColorSpectralData"].Columns.Remove("csdcodID");
			ds.Tables["ColorSpectralData"].Columns.Remove("csdType");

			// a zone average row an attribute: density is attribute 1, dot gain attribute 2
			DataTable averages = ds.Tables["ZoneAverages"];
			// The copy keeps the new-layout rows to rebuild from, while the original table is
			// emptied and reshaped in place and so keeps its name in the data set.
			DataTable newAverages = averages.Copy();
			averages.Rows.Clear();
			// Keeps only the first two columns, zazoID and zacoID, which the ItemArray in the
			// older-layout test also expects first.
			while (averages.Columns.Count > 2)
			{
				averages.Columns.RemoveAt(2);
			}
			averages.Columns.Add("zaattID", typeof(int));
			averages.Columns.Add("zaActual", typeof(double));
			foreach (DataRow row in newAverages.Rows)
			{
				// Each zone and color row becomes one density row under attribute 1. When dot gain
				// is not null, it also gets a second row under attribute 2, so three rows with two
				// dot gains give five.
				averages.Rows.Add(row["zazoID"], row["zacoID"], 1, Convert.ToDouble(row["zaDensity"]));
				if (row["zaDotGain"] != DBNull.Value)
				{
					averages.Rows.Add(row["zazoID"], row["zacoID"], 2, Convert.ToDouble(row["zaDotGain"]));
				}
			}
		}

		private void AssertSameLinks(string source, string target, string[] queries)
		{
			foreach (string query in queries)
			{
				string expected = Query(source, query + " WHERE jbName = 'Sample Job'");
				// A source result with no rows would make two empty strings compare equal, so it
				// is rejected first.
				Assert.NotEqual("", expected);
				Assert.Equal(expected, Query(target, query + " WHERE jbName = 'Sample Job'"));
			}
		}

		private string StartDatabase(bool withSampleJob)
		{
			string schema = Path.Combine(AppContext.BaseDirectory, "Schema.sql");
			// Files are named by the number of servers already started: 0.db, then 1.db, within
			// this test's folder.
			string databaseFile = Path.Combine(m_folder, m_servers.Count + ".db");
			SqlServer server = withSampleJob ? new SqlServer(0, databaseFile, schema, Path.Combine(AppContext.BaseDirectory, "SampleJob.sql"))
				: new SqlServer(0, databaseFile, schema);
			m_servers.Add(server);
			// Port 0 goes to the constructor, and the connection uses whatever Port the server
			// then reports. Pooling is off, so each Query opens a connection of its own.
			return "Data Source=127.0.0.1," + server.Port + ";User ID=sa;Password=unused;Pooling=false";
		}

		private ImportExportFile ExportSampleJob(string connectString)
		{
			// Every export in a test writes the same job.dat, which is loaded right after the
			// model is disposed.
			string fileName = Path.Combine(m_folder, "job.dat");
			using (DataTransferModel model = new DataTransferModel(connectString))
			{
				model.Export(2, fileName);
			}
			ImportExportFile file = new ImportExportFile();
			file.Load(fileName);
			return file;
		}

		private void Import(string connectString, ImportExportFile file)
		{
			using (DataTransferModel model = new DataTransferModel(connectString))
			{
				// The handler appends to the test's shared list, so reports from successive
				// imports in one test accumulate there.
				model.ProgressChanged += delegate(ProgressChangedArgs args) { m_progress.Add(args.Progress); };
				model.Import(file);
			}
		}

		/// <summary>
		/// The rows of a query, sorted, with their values separated by spaces.
		/// </summary>
		private static string Query(string connectString, string sql)
		{
			List<string> rows = new List<string>();
			using (SqlConnection con = new SqlConnection(connectString))
			{
				con.Open();
				using (SqlDataReader reader = new SqlCommand(sql, con).ExecuteReader())
				{
					while (reader.Read())
					{
						object[] values = new object[reader.FieldCount];
						reader.GetValues(values);
						// Convert.ToString turns DBNull into an empty string, so an unmatched LEFT
						// JOIN still fills its place, and booleans appear as True or False.
						rows.Add(string.Join(" ", Array.ConvertAll(values, Convert.ToString)));
					}
				}
			}
			// Ordinal sorting makes the result independent of the order the server returns rows
			// in, so source and target can be compared as plain strings.
			rows.Sort(StringComparer.Ordinal);
			return string.Join("\n", rows.ToArray());
		}
	}
}
