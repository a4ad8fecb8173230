// Stand-in for the wizard framework's database helper, which cannot be had: it runs a SQL script
// of batches separated by GO lines inside the caller's transaction.
namespace EPiServer.Install.Wizard.Data
{
	using System;
	using System.Collections.Specialized;
	using System.Data.SqlClient;
	using System.IO;
	using System.Text;

	public class DatabaseHelper
	{
		public void ExecuteNonQueryBatch(TextReader reader, SqlTransaction transaction)
		{
			ExecuteNonQueryBatch(reader, transaction, null);
		}

		/// <summary>
		/// Replaces each key of the mappings by its value, then executes each non-empty batch.
		/// </summary>
		public void ExecuteNonQueryBatch(TextReader reader, SqlTransaction transaction, NameValueCollection replacementMappings)
		{
			string script = reader.ReadToEnd();
			if (replacementMappings != null)
			{
				foreach (string key in replacementMappings.AllKeys)
					script = script.Replace(key, replacementMappings[key]);
			}

			StringBuilder batch = new StringBuilder();
			foreach (string line in (script + "\nGO").Split('\n'))
			{
				if (!line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
				{
					batch.AppendLine(line.TrimEnd('\r'));
					continue;
				}
				if (batch.ToString().Trim().Length > 0)
				{
					using (SqlCommand command = new SqlCommand(batch.ToString(), transaction.Connection, transaction))
						command.ExecuteNonQuery();
				}
				batch.Length = 0;
			}
		}
	}
}
