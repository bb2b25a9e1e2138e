// Stand-in for the MES SQL Server: its five RBD.[API.*] stored procedures, with the tables they write
// kept in memory. TdsServer hands each RPC call to Call.
namespace ChemistryService.Stubs
{
    public sealed class MesDatabase
    {
        // Procedure name -> the table it writes and, for a sample insert, the output parameter that
        // answers the new id.
        private static readonly Dictionary<string, (string Table, string? IdName)> Procedures = new(StringComparer.OrdinalIgnoreCase)
        {
            ["RBD.[API.InsertChemistrySample]"] = ("ChemistrySample", "ChemistrySampleId"),
            ["RBD.[API.InsertChemistryResult]"] = ("ChemistryResult", null),
            ["RBD.[API.LogRejectedChemistrySample]"] = ("RejectedChemistrySample", null),
            ["RBD.[API.InsertSlagSample]"] = ("SlagSample", "slagSampleId"),
            ["RBD.[API.InsertSlagResult]"] = ("SlagResult", null),
        };

        private readonly Dictionary<string, List<Dictionary<string, object?>>> _tables = new();

        /// <summary>
        /// A copy of the rows stored in a table (ChemistrySample, ChemistryResult,
        /// RejectedChemistrySample, SlagSample, SlagResult), keyed by parameter name without '@'.
        /// </summary>
        public List<Dictionary<string, object?>> Rows(string table)
        {
            lock (_tables)
            {
                return _tables.TryGetValue(table, out var rows) ? rows.ToList() : new();
            }
        }

        /// <summary>
        /// Runs a procedure and returns what its output parameter answers: the new sample id, or 0 when
        /// a sample with the same HeatName and SampleCode is already stored; null for the others.
        /// </summary>
        public int? Call(string procedure, Dictionary<string, object?> parameters)
        {
            if (!Procedures.TryGetValue(procedure, out var target))
            {
                throw new KeyNotFoundException($"Could not find stored procedure '{procedure}'.");
            }

            int? answer = null;
            lock (_tables)
            {
                if (!_tables.TryGetValue(target.Table, out var rows))
                {
                    _tables[target.Table] = rows = new();
                }

                if (target.IdName == null)
                {
                    rows.Add(parameters);
                }
                else if (rows.Any(row => Equals(row.GetValueOrDefault("HeatName"), parameters.GetValueOrDefault("HeatName"))
                                      && Equals(row.GetValueOrDefault("SampleCode"), parameters.GetValueOrDefault("SampleCode"))))
                {
                    answer = 0;
                }
                else
                {
                    answer = rows.Count + 1;
                    parameters[target.IdName] = answer;
                    rows.Add(parameters);
                }
            }

            Console.WriteLine("MES {0} {1} -> {2}", procedure,
                string.Join(", ", parameters.Select(p => $"@{p.Key}={p.Value ?? "NULL"}")), answer?.ToString() ?? "done");
            return answer;
        }
    }
}
