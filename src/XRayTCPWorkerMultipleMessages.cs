/*
 * Runs as a hosted background service that listens on a TCP address and port for plain-text
 * reports made of "Key: value" pairs, and stores each report in SQL Server through stored
 * procedures. ExecuteAsync accepts connections one after another, and HandleClientAsync splits
 * each byte stream into reports at every Date key, parses each report into a dictionary serialized
 * as JSON, and queues it. A single consumer task, ProcessQueueAsync, takes queued messages as the
 * semaphore signals them. ProcessMessage then renames the known keys and strips bracket characters
 * from the others. SendSample inserts a sample row, and ProcessSlagSample uses the returned id to
 * insert one result row for each configured element found in the report.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace ChemistryService;

public class XRayTCPWorkerMultipleMessages : BackgroundService
{
    private readonly ILogger<XRayTCPWorkerMultipleMessages> _logger;
    private readonly IConfiguration _configuration;
    private int _tcpPort;
    /// <summary>
    /// Size in bytes of each socket read. It does not cap report length, because partial reports
    /// carry over in pending until they are complete.
    /// </summary>
    private int _maxBuffer;
    private string _connectionString;
    /// <summary>
    /// Maps a report key (XRaySymbol) to a result column (ColumnName). Only keys listed here become
    /// result rows.
    /// </summary>
    private XRayElement[] _elements = Array.Empty<XRayElement>();
    private IPAddress _ipAddress = IPAddress.Any;
    private readonly TcpListener _listener;
    /// <summary>
    /// Carries each parsed report as JSON text from the connection reader to the database consumer.
    /// </summary>
    private readonly ConcurrentQueue<string> _messageQueue = new();
    /// <summary>
    /// Starts at zero and is released once per enqueue, so its count tracks how many messages are
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _queueSemaphore = new SemaphoreSlim(0);

    public XRayTCPWorkerMultipleMessages(ILogger<XRayTCPWorkerMultipleMessages> logger, IConfiguration configuration)
    {
        _configuration = configuration;
        _logger = logger;
        // Missing settings fall back to 2000-byte reads and port 4001.
        _maxBuffer = _configuration.GetValue<int>("ChemistryService:XRayTCPMaxBuffer", 2000);
        _tcpPort = _configuration.GetValue<int>("ChemistryService:XRayTCPWorkerPort", 4001);
        _elements = _configuration.GetSection("ChemistryService:XRayElements").Get<XRayElement[]>() ?? Array.Empty<XRayElement>();
        var ipAddress = _configuration.GetValue<string>("ChemistryService:XRayTCPWorkerIPAddress");
        // A missing or unparsable address leaves the listener bound to all interfaces.
        if (!string.IsNullOrWhiteSpace(ipAddress) && IPAddress.TryParse(ipAddress, out var parsedIPAddress))
        {
            _ipAddress = parsedIPAddress;
        }

        _connectionString = _configuration.GetConnectionString("MES");
        // The listener is only created here. It starts accepting in ExecuteAsync.
        _listener = new TcpListener(_ipAddress, _tcpPort);
    }


    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            _listener.Start();
            _logger.LogInformation("XRay TCP Listener started on Address {Address} and Port {Port}", _ipAddress, _tcpPort);
            // The consumer is started once and not awaited, so database work does not hold up
            // reading. It ends when the token is cancelled.
            _ = Task.Run(() => ProcessQueueAsync(stoppingToken), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(stoppingToken);
                // Awaited before the next accept, so a second connection waits in the listener
                // backlog until the current one closes.
                await HandleClientAsync(client, stoppingToken);
            }
        }
        catch (Exception ex)
        {
            _listener?.Stop();
            _logger.LogError(ex, "Error in XRay TCP Worker Service");
        }
        finally
        {
            _listener?.Stop();
            _logger.LogInformation("XRay TCP Listener stopped on Address {Address} and Port {Port}", _ipAddress, _tcpPort);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken stoppingToken)
    {
        try
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var buffer = new byte[_maxBuffer];
                var pending = string.Empty;
                var closed = false;
                while (!closed && !stoppingToken.IsCancellationRequested)
                {
                    // A single read may hold part of a report or several reports. A report starts
                    // at its Date key, so it is whole once the next one starts or the connection
                    // closes.
                    var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, stoppingToken);
                    // Zero bytes means the peer closed. The parsing loop below still runs once
                    // more to flush whatever is left in pending.
                    closed = bytesRead == 0;

                    pending += Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    // The required whitespace before Date keeps a report that begins at the very
                    // start of pending from being split off as an empty piece.
                    var nextReport = Regex.Match(pending, @"\sDate:");
                    while (nextReport.Success || (closed && pending.Length > 0))
                    {
                        // For pending "Date: X Heat: A\nDate: Y", the match is at index 15, so the
                        // first 16 characters (including the newline) form one report. "Date: Y"
                        // stays pending until more data or a close arrives.
                        var receivedData = pending.Substring(0, nextReport.Success ? nextReport.Index + 1 : pending.Length);
                        pending = pending.Substring(receivedData.Length);
                        nextReport = Regex.Match(pending, @"\sDate:");

                        // Turning line breaks into spaces gives one line for the log and lets the
                        // parser's \s separators match across the original lines.
                        var cleanString = Regex.Replace(receivedData, @"[\r\n]+", " ");
                        _logger.LogInformation("XRay - receivedData: {receivedData}", cleanString);

                        var jsonResult = ParseMessageToJsonWithDate(cleanString);
                        _logger.LogInformation("XRay - jsonResult: {jsonResult}", jsonResult);
                        _messageQueue.Enqueue(jsonResult);
                        // One release per enqueue keeps the semaphore count equal to the queue
                        // length.
                        _queueSemaphore.Release();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "XRay Error handling client connection");
        }
    }

    private static string ParseMessageToJsonWithDate(string message)
    {
        var resultHash = new Dictionary<string, string>();
        // Captures a word key, a colon and one whitespace, then the value. The value is either a
        // full M/d/yyyy h:mm:ss AM/PM timestamp, tried first so its inner spaces are kept, or a
        // run of non-whitespace. For "Heat: H1 Fe: <0.05" this gives Heat=H1 and Fe=<0.05.
        var pattern = @"(\w+):\s((?:\d{1,2}\/\d{1,2}\/\d{4}\s\d{1,2}:\d{2}:\d{2}\s(?:AM|PM))|[^\s]+)";
        var matches = Regex.Matches(message, pattern);
        foreach (Match match in matches)
        {
            var key = match.Groups[1].Value;
            var value = match.Groups[2].Value;
            // A key that appears twice keeps its last value.
            resultHash[key] = value;
        }

        // Serialized to JSON because the queue holds strings. ProcessQueueAsync turns the JSON
        // back into a dictionary.
        return JsonConvert.SerializeObject(resultHash, Formatting.Indented);
    }


    private static Dictionary<string, string> JsonToDictionary(string json)
    {
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
    }

    private async Task ProcessQueueAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // When the token is cancelled, WaitAsync throws OperationCanceledException, which ends
            // this task.
            await _queueSemaphore.WaitAsync(stoppingToken); // Wait until a message is available
            if (_messageQueue.TryDequeue(out var message))
            {
                try
                {
                    var dictionaryResult = JsonToDictionary(message);
                    _logger.LogInformation("XRay - message to process: {dictionaryResult}", dictionaryResult);
                    await ProcessMessage(dictionaryResult);
                }
                catch (Exception ex)
                {
                    // A failure in one message is logged here and the loop moves on to the next
                    // message.
                    _logger.LogError(ex, "XRay Error processing message: {Message}", message);
                }
            }
        }
    }

    private async Task ProcessMessage(Dictionary<string, string> receivedData)
    {
        var hash = new Dictionary<string, string>();
        // Falls back to the current time when the report has no Date key. The Date value itself is
        // never copied into hash.
        var timestamp = DateTime.Now;
        foreach (var entry in receivedData)
        {
            var key = entry.Key;
            var value = entry.Value;

            switch (key)
            {
                case "Date":
                    timestamp = ParseDate(value);
                    break;
                case "Method":
                    hash["Method"] = value;
                    break;
                case "Heat":
                    hash["HeatNumber"] = value;
                    break;
                case "Sample":
                    hash["SampleCode"] = value;
                    break;
                default:
                    // Element values lose their comparison and bracket marks, so "<0.05" becomes
                    // "0.05" and "(1.2)" becomes "1.2", letting them parse as numbers later.
                    hash[key] = value.Replace("<", "").Replace(">", "").Replace("(", "").Replace(")", "");
                    break;
            }
        }

        _logger.LogInformation("Send XRay sample: hash:{hash}, datetime: {datetime}", hash, timestamp);
        await SendSample(hash, timestamp);
    }


    private async Task<int> SendSample(Dictionary<string, string> hash, DateTime Timestamp)
    {
        int slagSampleId = 0;
        try
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();
                
                using (var cmd = new SqlCommand("RBD.[API.InsertSlagSample]", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    // A key that is absent from hash is sent as DBNull.
                    cmd.Parameters.AddWithValue("@HeatName", hash.GetValueOrDefault("HeatNumber") ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@SampleDate", Timestamp);
                    cmd.Parameters.AddWithValue("@SampleCode", hash.GetValueOrDefault("SampleCode") ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Method", hash.GetValueOrDefault("Method") ?? (object)DBNull.Value);
                    
                    _logger.LogInformation("Inserting Xray Sample. Parameters - HeatName: {HeatName}, SampleCode: {SampleCode}, SampleDate: {SampleDate}, Method: {Method}", hash.GetValueOrDefault("HeatNumber"), hash.GetValueOrDefault("SampleCode"), Timestamp, hash.GetValueOrDefault("Method"));

                    
                    // Add output parameter
                    var outputParam = new SqlParameter("@slagSampleId", SqlDbType.Int) { Direction = ParameterDirection.Output };
                    cmd.Parameters.Add(outputParam);
                    await cmd.ExecuteNonQueryAsync();
                    // The procedure reports its result through this output value: positive is the
                    // new sample id, zero is logged as already processed, and negative is a
                    // failure.
                    slagSampleId = (int)outputParam.Value;

                    if (slagSampleId <= 0)
                    {
                        if (slagSampleId == 0)
                        {
                            _logger.LogInformation("Xray Sample already Processed. HeatName: {HeatName}", hash.GetValueOrDefault("HeatNumber"));
                            // Returning here means no element results are inserted for a repeated
                            // sample.
                            return 0;
                        }
                        _logger.LogError("Failed to insert XRay Sample. HeatName: {HeatName}, slagSampleId: {slagSampleId}", hash.GetValueOrDefault("HeatNumber"), slagSampleId);
                        // Thrown inside the try, so the catch below logs it a second time and
                        // rethrows it to ProcessQueueAsync.
                        throw new InvalidOperationException($"Error inserting ChemistrySample. Invalid slagSampleId: {slagSampleId}");
                    }

                    _logger.LogInformation("XRay Successfully Processed. HeatName: {HeatName}, slagSampleId: {slagSampleId}", hash.GetValueOrDefault("HeatNumber"), slagSampleId);
                    
                    await ProcessSlagSample(hash, slagSampleId);
                    
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ERROR: Insert XRay Sample Heat: {Heat}", hash.GetValueOrDefault("HeatNumber"));
            throw;
        }

        return slagSampleId;
    }


    public async Task ProcessSlagSample(Dictionary<string, string> hash, int slagSampleId)
    {
        var slagResult = new Dictionary<string, float?>();

        // Element values are looked up by XRaySymbol but stored under ColumnName. If two elements
        // share a column name, the later one wins.
        foreach (var element in _elements)
        {
            if (hash.TryGetValue(element.XRaySymbol, out var value))
            {
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedValue))
                {
                    // Parsing uses the invariant culture, so "0.123456" always reads with a dot as
                    // the decimal separator and is stored as 0.1235.
                    slagResult[element.ColumnName] = (float)Math.Round(parsedValue, 4, MidpointRounding.AwayFromZero);
                }
                else
                {
                    _logger.LogWarning("XRay Failed to parse element value. Element: {Element}, Value: {Value}",
                        element.XRaySymbol, value);
                    // A key that is present but unparsable still produces a row, with its value
                    // sent as DBNull.
                    slagResult[element.ColumnName] = null;
                }
            }
            else
            {
                // A configured element missing from the report produces no row at all.
                _logger.LogDebug("XRay Element {Element} not found in hash.", element.XRaySymbol);
            }
        }

        // Results are inserted one at a time, each on its own connection. An exception stops the
        // remaining inserts and propagates up to ProcessQueueAsync.
        foreach (var result in slagResult)
        {
            await InsertSlagResultInDB(slagSampleId, result.Key, result.Value);
        }
    }


    private async Task InsertSlagResultInDB(int slagSampleId, string elementName, float? elementValue)
    {
        try
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                await conn.OpenAsync();

                using (var cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "RBD.[API.InsertSlagResult]";

                    // Add parameters
                    cmd.Parameters.AddWithValue("@slagSampleId", slagSampleId);
                    cmd.Parameters.AddWithValue("@ElementName", elementName);
                    cmd.Parameters.AddWithValue("@ElementValue", (object?)elementValue ?? DBNull.Value);
                    
                    _logger.LogInformation("Inserting XRay Results. Parameters - slagSampleId: {slagSampleId}, ElementName: {ElementName}, ElementValue: {ElementValue}", slagSampleId, elementName, elementValue);

                    // Execute the stored procedure
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // The database error is kept as the inner exception, so the log in ProcessQueueAsync
            // still shows the cause.
            throw new Exception($"Error inserting chemistry result in DB", ex);
        }
    }

    public static DateTime ParseDate(string value)
    {
        try
        {
            // The month comes first, month and day take one or two digits, and the hour is 12-hour
            // with AM/PM, matching the date pattern in ParseMessageToJsonWithDate.
            string format = "M/d/yyyy h:mm:ss tt";
            return DateTime.ParseExact(value, format, CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            // Being static, this method has no access to the instance logger, so the failure is
            // written to the console.
            Console.WriteLine($"Error parsing date: {ex.Message}. Using DateTime.Now as fallback.");
            return DateTime.Now; // Fallback to now in case of an error
        }
    }
}
