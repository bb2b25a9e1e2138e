/*
 * Accepts TCP connections that carry text records made of "Key: value" tokens. It splits the
 * stream into one record per "Date:" key and turns each record into a flat JSON object of strings.
 * Connection handlers only parse and enqueue; a single consumer started in ExecuteAsync dequeues
 * in arrival order, maps the keys onto sample fields, and writes one sample row and then one
 * result row per configured element through SQL stored procedures. The queue, and a semaphore
 * released once per enqueue, are the only state the handlers and the consumer share. A volatile
 * flag set by network-change events makes the accept loop rebuild its listener.
 */
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ChemistryService
{
    /// <summary>
    /// Runs as a BackgroundService: ExecuteAsync lasts for the service lifetime, and its stopping
    /// token ends the accept loop, the per-client reads and the queue consumer.
    /// </summary>
    public class TCPWorkerMultipleMessages : BackgroundService
    {
        private readonly ILogger<TCPWorkerMultipleMessages> _logger;
        private readonly IConfiguration _configuration;

        private int _tcpPort;
        /// <summary>
        /// Number of bytes read per ReadAsync call, not a message limit; a longer message still
        /// arrives whole because partial text is kept in the handler's pending string across reads.
        /// </summary>
        private int _maxBuffer;
        private string _connectionString;

        /// <summary>
        /// Configured element list. Each entry's ARLSymbol is looked up as a key in the parsed
        /// message, and its ColumnName is the name written to the details string and to the result
        /// rows. It is empty when the section is missing, and then no result rows are inserted.
        /// </summary>
        private Element[] _elements = Array.Empty<Element>();
        /// <summary>
        /// Kept when TCPIPAddress is absent, blank or not parseable, so the listener binds every
        /// local interface.
        /// </summary>
        private IPAddress _ipAddress = IPAddress.Any;

        private readonly ConcurrentQueue<string> _messageQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Paired with the queue: each Enqueue is followed by exactly one Release, so the count
        /// equals the queued items and the consumer's TryDequeue after WaitAsync finds a message.
        /// </summary>
        private readonly SemaphoreSlim _queueSemaphore = new SemaphoreSlim(0);

        private TcpListener _listener;
        private Task? _queueProcessingTask;
        /// <summary>
        /// Written by network-change callbacks on other threads and read by the accept loop;
        /// volatile so the loop sees the new value without locking.
        /// </summary>
        private volatile bool _restartListener = false;

        /// <summary>
        /// Reads every setting once, so configuration changes after construction are not picked up.
        /// TCPMaxBuffer and TCPPort fall back to 2000 and 4000 when absent.
        /// </summary>
        public TCPWorkerMultipleMessages(ILogger<TCPWorkerMultipleMessages> logger, IConfiguration configuration)
        {
            _configuration = configuration;
            _logger = logger;

            _maxBuffer = _configuration.GetValue<int>("ChemistryService:TCPMaxBuffer", 2000);
            _tcpPort = _configuration.GetValue<int>("ChemistryService:TCPPort", 4000);

            _elements = _configuration.GetSection("ChemistryService:Elements").Get<Element[]>() ?? Array.Empty<Element>();

            var ipString = _configuration.GetValue<string>("ChemistryService:TCPIPAddress");
            if (!string.IsNullOrWhiteSpace(ipString) && IPAddress.TryParse(ipString, out var parsedIp))
            {
                _ipAddress = parsedIp;
            }

            // The "MES" connection string is used by every SQL call, and each call opens its own
            // connection from it.
            _connectionString = _configuration.GetConnectionString("MES");
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            //registering on network change
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChange;
            // Both availability changes and address changes go to the same handler, which only
            // raises the restart flag; the listener itself is rebuilt on the loop's own thread.
            NetworkChange.NetworkAddressChanged += OnNetworkChange;



            // Started without awaiting so it runs beside the accept loop, and started before the
            // listener so the first accepted messages already have a reader; it is awaited only at
            // shutdown, after the listener stops.
            _queueProcessingTask = ProcessQueueAsync(stoppingToken);

            try
            {
                _listener = new TcpListener(_ipAddress, _tcpPort);
                _listener.Start();
                _logger.LogInformation("TCP Listener started on Address {Address} and Port {Port}", _ipAddress, _tcpPort);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start initial TCP Listener.");
                // The listener loop retries the start as it does after a network change.
                _restartListener = true;
            }

            // Time of the last heartbeat message, so the idle branch logs at most once every five
            // minutes.
            var lastLogTime = DateTime.UtcNow;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A failed restart leaves the flag set, so the attempt repeats after the
                    // five-second delay until one succeeds or the service stops.
                    if (_restartListener)
                    {
                        try
                        {
                            _logger.LogInformation("Restarting TCP listener due to network change...");

                            // The old listener is stopped before a new one binds the same address
                            // and port, which lets the rebuild pick up the interfaces as they are
                            // after the change.
                            _listener?.Stop();
                            _listener = new TcpListener(_ipAddress, _tcpPort);
                            _listener.Start();

                            _logger.LogInformation("TCP Listener restarted on Address {Address} and Port {Port}", _ipAddress, _tcpPort);
                            _restartListener = false;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to restart TCP listener after network change.");
                            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                        }
                    }

                    // Polling Pending and sleeping 100 ms, instead of blocking on
                    // AcceptTcpClientAsync, lets the loop notice the restart flag and the stopping
                    // token between accepts.
                    if (_listener != null && _listener.Pending())
                    {
                        var client = await _listener.AcceptTcpClientAsync(stoppingToken);
                        // Each client runs unawaited so one slow connection does not hold up
                        // accepts; these tasks are not tracked, and each ends through the stopping
                        // token or its own idle timeout.
                        _ = HandleClientAsync(client, stoppingToken);
                    }
                    else
                    {
                        if (DateTime.UtcNow - lastLogTime >= TimeSpan.FromMinutes(5))
                        {
                            _logger.LogInformation("TCP Worker still alive, waiting for connections...");
                            lastLogTime = DateTime.UtcNow;
                        }

                        await Task.Delay(100, stoppingToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation of the accept or of any delay in the loop lands here and ends
                    // the loop.
                    _logger.LogInformation("TCP Worker stopping by cancellation request.");
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure waits five seconds and then retries the loop; the listener
                    // is rebuilt only if the restart flag is set.
                    _logger.LogError(ex, "TCP Listener loop failure, delaying restart 5 seconds...");
                    await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                }
            }

            try
            {
                _listener?.Stop();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping TCP Listener during shutdown.");
            }

            if (_queueProcessingTask != null)
            {
                try
                {
                    // Waiting for the consumer lets a message already being written finish. Its
                    // cancellation exits its loop normally, so only a rethrown fatal error reaches
                    // the catch below.
                    await _queueProcessingTask;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Fatal error in message queue processing task.");
                }
            }
        }

        /// <summary>
        /// Runs on a thread raised by the NetworkChange events. It only sets the flag, and the
        /// accept loop performs the rebuild within its next 100 ms poll.
        /// </summary>
        private void OnNetworkChange(object sender, EventArgs e)
        {
            try
            {
                _logger.LogWarning("Network change detected, requesting TCP listener restart.");
                _restartListener = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while trying to restart TCP listener after network change.");
            }
        }
        /// <summary>
        /// Reads one connection until the client closes it, goes idle or the service stops. It
        /// appends each chunk to pending text, cuts off every message that is complete, and
        /// enqueues its JSON; a parse or read error ends only this connection.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken stoppingToken)
        {
            try
            {
                using (client)
                {
                    using var stream = client.GetStream();

                    stream.ReadTimeout = 5000; // 5 secondi di timeout inattività
                    var buffer = new byte[_maxBuffer];
                    // Text received but not yet known to be a complete message; it carries over
                    // between reads.
                    var pending = string.Empty;
                    var closed = false;

                    while (!closed && !stoppingToken.IsCancellationRequested)
                    {
                        int dataLength;

                        try
                        {
                            // Attende dati fino al timeout
                            using var idle = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                            // The idle limit uses a token linked to the stopping token and
                            // cancelled after stream.ReadTimeout milliseconds. Each read gets a
                            // fresh token, so the limit applies per read, and a client that sends
                            // something at least every five seconds stays connected.
                            idle.CancelAfter(stream.ReadTimeout);
                            dataLength = await stream.ReadAsync(buffer, 0, buffer.Length, idle.Token);
                        }
                        catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                        {
                            _logger.LogWarning("Timeout waiting for TCP data. Closing connection.");
                            // An idle timeout is handled like a closed connection, so the text
                            // still pending is flushed as a last message and the loop ends. On
                            // service stop the filter does not match, and that cancellation
                            // reaches the outer catch.
                            dataLength = 0;
                        }

                        // Nessun dato più in arrivo = connessione chiusa
                        closed = dataLength == 0;

                        // A message starts at its Date key, so it is whole once the next one starts
                        // or the connection closes or times out.
                        pending += Encoding.UTF8.GetString(buffer, 0, dataLength);
                        // The match index is the whitespace just before "Date:". Cutting at Index
                        // + 1 keeps that whitespace with the finished message and leaves "Date:"
                        // at the start of pending, so the next search skips the current message's
                        // own key and finds only the following one.
                        var nextMessage = Regex.Match(pending, "\\sDate:");
                        while (nextMessage.Success || (closed && pending.Length > 0))
                        {
                            // Example: for pending "Date: 07,12 26,04,26 Sample: A,1,S1\nDate:
                            // 08,00", the match is at the newline. receivedData runs through the
                            // newline, and pending keeps "Date: 08,00" until more data arrives or
                            // the connection closes. Any text before the first Date key is split
                            // off as a message of its own.
                            var receivedData = pending.Substring(0, nextMessage.Success ? nextMessage.Index + 1 : pending.Length);
                            pending = pending.Substring(receivedData.Length);
                            nextMessage = Regex.Match(pending, "\\sDate:");

                            // Line breaks become spaces so the parser, which splits only on
                            // spaces, sees keys and values on different lines as separate tokens.
                            var cleaned = Regex.Replace(receivedData, "[\\r\\n]+", " ");
                            _logger.LogInformation("Chemistry - receivedData: {receivedData}", cleaned);

                            var jsonResult = ParseMessageToJsonWithDate(cleaned);
                            _logger.LogInformation("Chemistry - jsonResult: {jsonResult}", jsonResult);

                            if (!string.IsNullOrWhiteSpace(jsonResult))
                            {
                                _messageQueue.Enqueue(jsonResult);
                                // Released only after the enqueue, so the consumer never wakes
                                // before this item is in the queue.
                                _queueSemaphore.Release();
                            }
                            else
                            {
                                _logger.LogWarning("Received an empty or invalid message, ignoring.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling client connection");
            }
        }

        /// <summary>
        /// The only consumer, so messages from all connections reach the database one at a time in
        /// queue order. A failure in one message is logged with its JSON and the loop moves on to
        /// the next; cancellation while waiting ends the loop.
        /// </summary>
        private async Task ProcessQueueAsync(CancellationToken stoppingToken)
        {
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        await _queueSemaphore.WaitAsync(stoppingToken);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("Queue processing canceled.");
                        break;
                    }

                    if (_messageQueue.TryDequeue(out var message))
                    {
                        try
                        {
                            var dictionaryResult = JsonToDictionary(message);
                            _logger.LogInformation("Processing message: {dictionaryResult}", dictionaryResult);

                            await ProcessMessage(dictionaryResult);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error processing message: {Message}", message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fatal error in queue processing.");
                throw;
            }
        }

        /// <summary>
        /// Input comes from ParseMessageToJsonWithDate, so it is a flat JSON object of string
        /// values.
        /// </summary>
        private static Dictionary<string, string> JsonToDictionary(string json)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
        }

        private static string ExtractDate(string message)
        {
            // Matches two digit pairs joined by a comma, then a space, then three comma-separated
            // digit pairs; for "Date: 07,12 26,04,26", group 1 is "07,12 26,04,26". An absent
            // pattern returns empty, which leaves the token parser's Date value unchanged.
            var datePattern = @"Date:\s*(\d{2},\d{2}\s\d{2},\d{2},\d{2})";
            var match = Regex.Match(message, datePattern);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Treats each space-separated token that ends with a colon as a key and the very next
        /// token as its value, so only the first word of a multi-word value is kept; "Program: P1
        /// Date: 07,12 26,04,26" gives Program=P1 and Date=07,12. A later duplicate key overwrites
        /// an earlier one, and a key followed directly by another key takes that key token as its
        /// value. A colon-ended last token is dropped because the loop stops one short of the end.
        /// </summary>
        private static string ParseMessageToJson(string message)
        {
            var jsonObject = new Dictionary<string, string>();
            var parts = message.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i].EndsWith(":"))
                {
                    var key = parts[i].TrimEnd(':');
                    var value = parts[i + 1];
                    jsonObject[key] = value;
                }
            }

            return JsonConvert.SerializeObject(jsonObject, Formatting.Indented);
        }

        /// <summary>
        /// The token parser keeps only the first word of the date, so the full date and time from
        /// ExtractDate replaces it when present. The JSON round trip means the result is always an
        /// object, "{}" when the message held no keys.
        /// </summary>
        private static string ParseMessageToJsonWithDate(string message)
        {
            var jsonResult = ParseMessageToJson(message);
            var parsedJsonObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonResult);
            var extractedDate = ExtractDate(message);
            if (!string.IsNullOrEmpty(extractedDate))
            {
                parsedJsonObject["Date"] = extractedDate;
            }
            return JsonConvert.SerializeObject(parsedJsonObject, Formatting.Indented);
        }

        /// <summary>
        /// Renames known keys to the field names SendSample reads, expands Sample into heat number,
        /// sample code and operator, and keeps every other key as a numeric-looking value.
        /// Timestamp stays at local now when the message has no Date key or its date cannot be
        /// parsed.
        /// </summary>
        private async Task ProcessMessage(Dictionary<string, string> receivedData)
        {
            Dictionary<string, string> hash = new Dictionary<string, string>();

            DateTime Timestamp = DateTime.Now;
            foreach (var datum in receivedData)
            {
                var key = datum.Key;
                var value = datum.Value;

                switch (key)
                {
                    case "Date":
                        {
                            Timestamp = ParseDate(value);
                            break;
                        }
                    case "Program":
                        {
                            hash["Program"] = value;
                            break;
                        }
                    case "Task":
                        {
                            hash["Task"] = value;
                            break;
                        }
                    case "Quality":
                        {
                            hash["Grade"] = value;
                            break;
                        }
                    case "Standard":
                        {
                            hash["TypeStandard"] = value;
                            break;
                        }
                    case "Sample":
                        {
                            ProcessSample(value, hash);
                            break;
                        }
                    default:
                        {
                            // Every character other than a digit or a dot is removed, so "0.045%"
                            // becomes "0.045" and "-0.01" becomes "0.01". A value with no digits
                            // becomes empty and later fails the float parse in
                            // ProcessChemistrySample. Any unrecognised key, whether it is an
                            // element or not, is stored this way.
                            hash[key] = Regex.Replace(value, "[^\\d.]", "");
                            break;
                        }
                }
            }

            _logger.LogInformation("Send Chemistry sample: hash:{hash}, datetime: {datetime}", hash, Timestamp);
            await SendSample(hash, Timestamp);
        }

        /// <summary>
        /// Returns -1 when the sample is rejected here or by the procedure, 0 when the procedure
        /// reports it already stored, and the new id otherwise. Element results are written only
        /// for a new id, and every exception is logged and rethrown to the queue consumer.
        /// </summary>
        private async Task<int> SendSample(Dictionary<string, string> hash, DateTime Timestamp)
        {
            int chemistrySampleId = 0;
            try
            {
                string heatName = hash.GetValueOrDefault("HeatNumber")?.Trim() ?? string.Empty;
                string sampleCode = hash.GetValueOrDefault("SampleCode")?.Trim() ?? string.Empty;
                string elementDetails = BuildElementDetails(hash);
                string sampleDetails = BuildSampleDetails(hash);
                string? sampleTypeName = null;
                int sampleSequence = 0;

                if (string.IsNullOrWhiteSpace(heatName))
                {
                    _logger.LogWarning("Chemistry Sample rejected by service validation: missing HeatNumber. SampleCode: {SampleCode}, ResultsDate: {ResultsDate}, Details: {Details}, Elements: {Elements}", sampleCode, Timestamp, sampleDetails, elementDetails);
                }
                if (string.IsNullOrWhiteSpace(sampleCode))
                {
                    _logger.LogWarning("Chemistry Sample rejected by service validation: missing SampleCode. HeatName: {HeatName}, ResultsDate: {ResultsDate}, Details: {Details}, Elements: {Elements}", heatName, Timestamp, sampleDetails, elementDetails);
                }
                // The failed checks are joined into one reason, such as "missing HeatNumber;
                // missing SampleCode", and the sample goes to the rejection log instead of the
                // insert procedure.
                if (string.IsNullOrWhiteSpace(heatName) || string.IsNullOrWhiteSpace(sampleCode))
                {
                    var validationReasons = new List<string>();
                    if (string.IsNullOrWhiteSpace(heatName))
                    {
                        validationReasons.Add("missing HeatNumber");
                    }
                    if (string.IsNullOrWhiteSpace(sampleCode))
                    {
                        validationReasons.Add("missing SampleCode");
                    }

                    await LogRejectedChemistrySample(
                        string.Join("; ", validationReasons),
                        heatName,
                        sampleCode,
                        hash,
                        Timestamp,
                        sampleDetails,
                        elementDetails);
                    return -1;
                }

                if (!string.IsNullOrWhiteSpace(sampleCode))
                {
                    sampleTypeName = GetSampleTypeName(sampleCode);
                    // The sequence is the integer after the leading letters: "S12" gives 12, while
                    // "ABC" or "A1B" gives 0 because the remainder is empty or is not a whole
                    // number.
                    sampleSequence = GetSampleSequence(sampleCode);
                }

                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    try
                    {
                        await conn.OpenAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to open SQL connection for SendSample.");
                        throw;
                    }

                    using (SqlCommand cmd = new SqlCommand("RBD.[API.InsertChemistrySample]", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        cmd.Parameters.AddWithValue("@HeatName", string.IsNullOrWhiteSpace(heatName) ? DBNull.Value : heatName);
                        cmd.Parameters.AddWithValue("@SampleCode", sampleCode);
                        cmd.Parameters.AddWithValue("@SampleSequence", sampleSequence);
                        cmd.Parameters.AddWithValue("@GradeName", hash.GetValueOrDefault("Grade") ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@Technician", hash.GetValueOrDefault("Operator") ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@StandardName", hash.GetValueOrDefault("TypeStandard") ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@ResultsDate", Timestamp);

                        _logger.LogInformation("Inserting Chemistry Sample. Parameters - HeatName: {HeatName}, SampleCode: {SampleCode}, SampleSequence: {SampleSequence}, GradeName: {GradeName}, Technician: {Technician}, ResultsDate: {ResultsDate}",
                            hash.GetValueOrDefault("HeatNumber"),
                            sampleCode,
                            sampleSequence,
                            hash.GetValueOrDefault("Grade"),
                            hash.GetValueOrDefault("Operator"),
                            Timestamp);

                        // Through this output parameter the procedure reports the outcome: a
                        // positive id, 0 for a sample already stored, or -1 for a rejection; any
                        // other value is thrown below as an error.
                        SqlParameter outputParam = new SqlParameter("@ChemistrySampleId", SqlDbType.Int)
                        {
                            Direction = ParameterDirection.Output
                        };
                        cmd.Parameters.Add(outputParam);

                        await cmd.ExecuteNonQueryAsync();

                        chemistrySampleId = (int)outputParam.Value;
                        if (chemistrySampleId <= 0)
                        {
                            if (chemistrySampleId == 0)
                            {
                                _logger.LogInformation("Chemistry Sample already Processed. HeatName: {HeatName}, SampleCode: {SampleCode}", heatName, sampleCode);
                            }
                            else if (chemistrySampleId == -1)
                            {
                                _logger.LogWarning("Chemistry Sample rejected by DB validation. HeatName: {HeatName}, SampleCode: {SampleCode}, Details: {Details}, Elements: {Elements}", heatName, sampleCode, sampleDetails, elementDetails);
                                return -1;
                            }
                            else
                            {
                                _logger.LogError("Failed to insert Chemistry Sample. HeatName: {HeatName}, SampleCode: {SampleCode}, ChemistrySampleId: {ChemistrySampleId}", heatName, sampleCode, chemistrySampleId);
                                throw new InvalidOperationException($"Error inserting ChemistrySample. Invalid ChemistrySampleId: {chemistrySampleId}");
                            }

                            return chemistrySampleId;
                        }

                        _logger.LogInformation("Chemistry Sample Successfully Processed. HeatName: {HeatName}, SampleCode: {SampleCode}, chemistrySampleId: {chemistrySampleId}", heatName, sampleCode, chemistrySampleId);
                        // Called while the sample's connection is still open, and each result
                        // opens its own connection. A failed result insert is rethrown from here
                        // to the consumer, and the results after it are not written for this
                        // message.
                        await ProcessChemistrySample(hash, chemistrySampleId);
                    }
                }

                return chemistrySampleId;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ERROR: Insert Chemistry Sample Heat: {Heat}", hash.GetValueOrDefault("HeatNumber"));
                throw;
            }
        }

        /// <summary>
        /// Writes a rejected sample, with both detail strings, to the rejection procedure. Errors
        /// are logged and swallowed, so SendSample still returns -1 when this write fails.
        /// </summary>
        private async Task LogRejectedChemistrySample(string reason, string heatName, string sampleCode, Dictionary<string, string> hash, DateTime timestamp, string sampleDetails, string elementDetails)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    await conn.OpenAsync();

                    using (SqlCommand cmd = new SqlCommand("RBD.[API.LogRejectedChemistrySample]", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        cmd.Parameters.AddWithValue("@Reason", reason);
                        cmd.Parameters.AddWithValue("@HeatName", string.IsNullOrWhiteSpace(heatName) ? DBNull.Value : heatName);
                        cmd.Parameters.AddWithValue("@SampleCode", string.IsNullOrWhiteSpace(sampleCode) ? DBNull.Value : sampleCode);
                        cmd.Parameters.AddWithValue("@GradeName", hash.GetValueOrDefault("Grade") ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@Technician", hash.GetValueOrDefault("Operator") ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@StandardName", hash.GetValueOrDefault("TypeStandard") ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@ResultsDate", timestamp);
                        cmd.Parameters.AddWithValue("@SampleDetails", string.IsNullOrWhiteSpace(sampleDetails) ? DBNull.Value : sampleDetails);
                        cmd.Parameters.AddWithValue("@ChemistryResults", string.IsNullOrWhiteSpace(elementDetails) ? DBNull.Value : elementDetails);

                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to log rejected Chemistry Sample. Reason: {Reason}, HeatName: {HeatName}, SampleCode: {SampleCode}", reason, heatName, sampleCode);
            }
        }

        /// <summary>
        /// Lists the configured elements present in the message as "ColumnName=value" pairs in
        /// configuration order, for example "C=0.045, MN=0.8". Elements absent from the message are
        /// left out, and when none are present the string is empty, which the rejection log stores
        /// as NULL.
        /// </summary>
        private string BuildElementDetails(Dictionary<string, string> hash)
        {
            var details = new List<string>();
            foreach (var element in _elements)
            {
                if (hash.TryGetValue(element.ARLSymbol, out var value))
                {
                    details.Add($"{element.ColumnName}={value}");
                }
            }

            return string.Join(", ", details);
        }

        /// <summary>
        /// Same format over a fixed set of sample fields, skipping missing or blank ones; the
        /// result is used only in log lines and the rejection record.
        /// </summary>
        private string BuildSampleDetails(Dictionary<string, string> hash)
        {
            var details = new List<string>();
            var sampleFields = new[] { "HeatNumber", "SampleCode", "Operator", "Grade", "TypeStandard", "Program", "Task" };
            foreach (var field in sampleFields)
            {
                if (hash.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    details.Add($"{field}={value}");
                }
            }

            return string.Join(", ", details);
        }

        /// <summary>
        /// Parses each configured element's value with the invariant culture and rounds it to four
        /// decimals away from zero, so "1.23456" becomes 1.2346. An unparseable value is kept as
        /// null and written as a NULL result, while an element missing from the message gets no
        /// row. Rows are inserted one at a time.
        /// </summary>
        public async Task ProcessChemistrySample(Dictionary<string, string> hash, int chemistrySampleId)
        {
            var elementDictionary = new Dictionary<string, float?>();

            foreach (var element in _elements)
            {
                if (hash.TryGetValue(element.ARLSymbol, out var value))
                {
                    if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var floatValue))
                    {
                        elementDictionary[element.ColumnName] = (float)Math.Round(floatValue, 4, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        _logger.LogWarning("Failed to parse element value. Element: {Element}, Value: {Value}", element.ARLSymbol, value);
                        elementDictionary[element.ColumnName] = null;
                    }
                }
                else
                {
                    _logger.LogDebug("Element {Element} not found in hash.", element.ARLSymbol);
                }
            }

            foreach (var element in elementDictionary)
            {
                await InsertChemistryResultInDB(chemistrySampleId, element.Key, element.Value);
            }
        }

        private async Task InsertChemistryResultInDB(int chemistrySampleId, string elementName, float? elementValue)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    try
                    {
                        await conn.OpenAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to open SQL connection for InsertChemistryResultInDB.");
                        throw;
                    }

                    using (SqlCommand cmd = new SqlCommand("RBD.[API.InsertChemistryResult]", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        // The configured column name "FE%" is sent as "FEPercentage"; every other
                        // name passes through unchanged.
                        if (elementName == "FE%")
                        {
                            elementName = "FEPercentage";
                        }

                        cmd.Parameters.AddWithValue("@ChemistrySampleId", chemistrySampleId);
                        cmd.Parameters.AddWithValue("@ElementName", elementName);
                        cmd.Parameters.AddWithValue("@ElementValue", ((object?)elementValue) ?? DBNull.Value);

                        _logger.LogInformation("Inserting Chemistry Results. Parameters - ChemistrySampleId: {ChemistrySampleId}, ElementName: {ElementName}, ElementValue: {ElementValue}",
                            chemistrySampleId,
                            elementName,
                            elementValue);

                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inserting chemistry result into DB. ChemistrySampleId: {ChemistrySampleId}, ElementName: {ElementName}", chemistrySampleId, elementName);
                throw;
            }
        }

        /// <summary>
        /// The field carries the time first and the date second, so "07,12 26,04,26" becomes
        /// "26/04/26 07:12:00" and parses as day 26, month 04, with seconds set to zero. The
        /// two-digit year is resolved by the invariant culture's calendar. On any failure,
        /// including a value with no space, the error goes to standard error instead of the logger,
        /// and local now is returned.
        /// </summary>
        public static DateTime ParseDate(string value)
        {
            try
            {
                var parts = value.Trim().Split(' ');

                //(parts[0] => 07,12, parts[1] => 26,04,26) 
                string timePart = parts[0].Replace(",", ":") + ":00";
                string date = parts[1].Replace(",", "/");
                string datePart = date + " " + timePart;

                return DateTime.ParseExact(datePart, "dd/MM/yy HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error parsing date: " + ex.Message);
                return DateTime.Now;
            }
        }

        private string? GetSampleTypeName(string sampleCode)
        {
            if (string.IsNullOrEmpty(sampleCode)) return null;
            // Returns the leading letters of the code, so "AB12" gives "AB", and an empty string
            // when the code starts with a non-letter.
            return new string(sampleCode.TakeWhile(char.IsLetter).ToArray());
        }

        private int GetSampleSequence(string sampleCode)
        {
            if (string.IsNullOrEmpty(sampleCode)) return 0;
            var digits = new string(sampleCode.SkipWhile(char.IsLetter).ToArray());
            if (int.TryParse(digits, out int result)) return result;
            return 0;
        }

        /// <summary>
        /// Splits the value on commas: the first two fields joined form the heat number, the third
        /// is the sample code and the sixth the operator. For "AB,123,S1,x,y,OP" this gives
        /// HeatNumber "AB123", SampleCode "S1" and Operator "OP". When either of the first two
        /// fields is missing or blank, nothing is stored, so SendSample rejects the message for a
        /// missing heat number and sample code.
        /// </summary>
        private void ProcessSample(string sampleValue, Dictionary<string, string> hash)
        {
            var sampleParts = sampleValue.Split(',');
            if (sampleParts.Length >= 2 && !string.IsNullOrWhiteSpace(sampleParts[0]) && !string.IsNullOrWhiteSpace(sampleParts[1]))
            {
                hash["HeatNumber"] = sampleParts[0].Trim() + sampleParts[1].Trim();
            }
            else
            {
                _logger.LogInformation("Message has no valid heat number");
                return;
            }

            if (sampleParts.Length >= 3)
            {
                hash["SampleCode"] = sampleParts[2].Trim();
            }
            if (sampleParts.Length >= 6)
            {
                hash["Operator"] = sampleParts[5].Trim();
            }
        }
    }
}
