/*
 * Keeps one TCP connection per interface to a server whose endpoint and timings come from the
 * Jalvaro_Settings table. Once connected, SendLoop writes the head of the outbound queue and sends
 * nothing more until ReadLoop sees a reply, so at most one queued message is unacknowledged at a
 * time. ReadLoop reads frames ending in byte 3, checks the reply id against the last id sent,
 * raises events, and removes the head message. Volatile flags shared by the two loops coordinate
 * them. An ack timeout, or either loop ending, starts CancelCommunication(true), which stops both
 * loops, closes the socket, and starts a retry loop with growing delays.
 */
using PrilaRio.DNAFusion;
using SmartInspectLogging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvaro.Integration
{
  public class CommManager
  {
		public EventHandler<SchImportStatusArgs>  ImportStatusEventHandler;       // Response messages
    public EventHandler<SchCommEventArgs> CommStatusEventHandler;              // Connection Changes
    public EventHandler<TransmitDataArgs> TransmitDataEventHandler;            // Transmitted Messages
    public EventHandler<CommResponseArgs> CommResponseEventHandler;            // Response messages

    /// <summary>
    /// True from the moment SendLoop begins writing a queued message until ReadLoop gets a
    /// non-keep-alive reply or the ack timeout clears it; while true, nothing is taken from the
    /// queue.
    /// </summary>
    private volatile bool _pendingAck;
    /// <summary>
    /// True only while CancelCommunication runs; it makes IsConnected read false, makes QueueMsg
    /// refuse, and stops the loops' finally blocks from starting a second teardown.
    /// </summary>
    private volatile bool _cancellingComm;
    private volatile bool _retryingComm;
    private volatile bool _isConnected;
    /// <summary>
    /// Set by EndCommunications and cleared by BeginCommunications; the retry loop ends on it.
    /// </summary>
    private volatile bool _commEnded;
    /// <summary>
    /// Id of the most recent message written, queued or keep-alive; ReadLoop compares each reply id
    /// against it.
    /// </summary>
    private volatile int _lastMessageId;
    /// <summary>
    /// Text of the last message written; ReadLoop extracts the UniqueKey for import status events
    /// from it.
    /// </summary>
    private string _lastXmitMessage;
    private DateTime _connectTime;

    /// <summary>
    /// Drives both the ack timeout and the keep-alive idle interval; ConnectAsync resets it so a
    /// keep-alive is not sent at once after connecting.
    /// </summary>
    private DateTime _lastTransmit = DateTime.MinValue;
    /// <summary>
    /// A new source is made for each connection attempt; cancelling it ends both loops and their
    /// pending reads, writes and delays.
    /// </summary>
    private CancellationTokenSource _localCancelSrc;
    /// <summary>
    /// Messages stay at the head until a reply arrives, and CancelCommunication does not empty the
    /// queue, so an unacknowledged message is written again when a new connection starts SendLoop.
    /// </summary>
    private readonly ConcurrentQueue<JalvaroMessage> _outbound = new ConcurrentQueue<JalvaroMessage>();
    private TcpClient _tcpClient;
    private Task _readTask;
    private Task _writeTask;

    private int ConnectionRetryCount { get; set; }

    private int InterfaceId { get; set; }

    public string IpAddress { get; set; }

    public int IpPort { get; set; }

    public string ConnectionDuration {
      get {
        if (IsConnected) {
          TimeSpan connectedTime = DateTime.Now-_connectTime;
          // For example, 1 day, 2 hours and 5 minutes gives "1 days, 2 hours, 5 minutes."
          return $"{connectedTime.Days:N0} days, {connectedTime.Hours:N0} hours, {connectedTime.Minutes} minutes.";
        }
        return "n/a";
      }
    }

    public int MaxAckWaitSeconds { get; set; } = 5;

    public int AliveTimeSeconds { get; set; } = 120;

    private int RetrySeconds { get; set; } = 30;

    public bool IsConnected
    {
      // Reads false during teardown even while the socket is still open.
      get { return _isConnected && !_cancellingComm; }
      set {
        if (value != _isConnected) {
          _isConnected = value;
        }
      }
    }

    public CommManager(int InterfaceId) {
      this.InterfaceId = InterfaceId;
      LoadSettings(InterfaceId);
      IsConnected = false;
    }

    public void LoadSettings(int interfaceId) {
      using (var dnaDb = Dna.DNAFusionDB()) {
        var oldIpAddress = IpAddress;
        var oldIpPort = IpPort;
        IpAddress = "127.0.0.1"; //Default
        IpPort = 4040;
        var commSettings = dnaDb.Jalvaro_Settings.FirstOrDefault(r => r.InterfaceID == interfaceId);
        if (commSettings != null) {
          if (commSettings.IPAddress != null)
            IpAddress = commSettings.IPAddress;
          if (commSettings.Port != null)
            IpPort = commSettings.Port.Value;
          if (commSettings.RetrySeconds != null)
            RetrySeconds = commSettings.RetrySeconds.Value;
          if (commSettings.MaxAckSeconds != null)
            MaxAckWaitSeconds = commSettings.MaxAckSeconds.Value;
          if (commSettings.ImAliveSeconds != null)
            AliveTimeSeconds = commSettings.ImAliveSeconds.Value;
        }

        if (Connected()) {
          // A changed endpoint tears the connection down with retry, so the retry loop reconnects
          // to the new address after its first delay.
          if (oldIpAddress != IpAddress || oldIpPort != IpPort) {
            _ = CancelCommunication(true);
          }
        }
      }
    }

    ~CommManager() {
    }

    #region Public API

    //
    // Main Entry for the Communication Class to begin the process of connecting and processing messages.
    //
    public async Task<bool> BeginCommunications() {
      // Cleared so that a retry loop started after an earlier EndCommunications is not stopped at
      // once.
      _commEnded = false;
      var connected = await ConnectAsync();
      // The retry loop runs in the background, so the caller gets false without waiting for it.
      if (!connected)
        _ = Task.Run(StartConnectionRetryLoop);
      return connected;
    }

    public async Task EndCommunications() {
      // Set before cancelling, so a running retry loop stops after its current delay.
      // CancelCommunication without arguments does not start a new retry loop.
      _commEnded = true;
      await CancelCommunication();
    }

    public async Task StartConnectionRetryLoop() {
      // Delays before each attempt: attempts 1 to 3 wait RetrySeconds (30 by default), attempts 4
      // and 5 wait 90, attempt 6 waits 120, and later attempts wait 300. The count is raised
      // before the thresholds are checked.
      int retrySecs = RetrySeconds;
      ConnectionRetryCount = 0;
      bool isConnected = false;
      do{
        _retryingComm = true;
        await Task.Delay(TimeSpan.FromSeconds(retrySecs));
        // Checked after the delay, so EndCommunications during a wait stops the loop before
        // another connect attempt.
        if (_commEnded)
          break;
        ConnectionRetryCount++;
        Log($"Connection retry {ConnectionRetryCount}", LogType.Debug);
        isConnected = await ConnectAsync();
        if (ConnectionRetryCount > 5)
          retrySecs = 300;
        else if (ConnectionRetryCount > 4)
          retrySecs = 120;
        else if (ConnectionRetryCount > 2)
          retrySecs = 90;
      } while (!_localCancelSrc.IsCancellationRequested && !isConnected);

      // Also reached when cancellation or EndCommunications ends the loop without a connection.
      Log($"Successfully connecting and exiting Retry Loop after {ConnectionRetryCount} trys.", LogType.Debug);
      _retryingComm = false;
    }

    public bool IsRetryingComm() {
      return _retryingComm;
    }

    public bool QueueMsg(JalvaroMessage msg) {
      // A refused message is not stored; the caller gets false and must resend it later.
      if (IsConnected && !_cancellingComm) {
        _outbound.Enqueue(msg);
        return true;
      }
      return false;
    }

    public bool QueueHasData() {
      return (_outbound.Count > 0);
    }

    public bool WaitingOnServer() {
      return (IsConnected && _pendingAck);
    }

    public string EndPointStr() {
      return $"{IpAddress}:{IpPort}";
    }
    #endregion

    public async Task<bool> ConnectAsync() {
      string errMsg = "";
      // CancelCommunication sets the client to null, so the first call after a teardown builds a
      // fresh TcpClient.
      if (_tcpClient == null)
        _tcpClient = new TcpClient();

      if (!_tcpClient.Connected) {
        try {
          // Made before connecting, so the loops started below see a token that has not been
          // cancelled.
          _localCancelSrc = new CancellationTokenSource();
          await _tcpClient.ConnectAsync(IpAddress, IpPort);
        }
        catch (Exception ex) {
          // Connect failures are not rethrown; they are logged below and reported as false.
          errMsg = ex.Message;
        }
        if (_tcpClient.Connected) {
          Log($"Connected successfully to: {IpAddress}:{IpPort}", LogType.Debug);
          _connectTime = DateTime.Now;
          try {
            IsConnected = true;
            _lastTransmit = DateTime.Now;
            ConnectionRetryCount = 0;

            // Both loops run on the thread pool against the same client and stop when it
            // disconnects or the token is cancelled.
            _readTask = Task.Run(ReadLoop);
            _writeTask = Task.Run(SendLoop);
            CommStatusEventHandler?.Invoke(this, new SchCommEventArgs()
            {
              CommStatus = CommStatus.Connected,
              IPAddress = IpAddress,
              Port = IpPort,
              InterfaceId = InterfaceId
            });
          }
          catch (Exception exc) {
            SiLogger.LogException($"Error in connection process to: {IpAddress}:{IpPort}", exc);
          }
        }
        else {
          Log($"Connection to {IpAddress}:{IpPort} failed: {errMsg}", LogType.Debug);
        }
      }

      // Also true when the client was already connected; in that case no new loops are started.
      return _tcpClient.Connected;
    }

    /// <summary>
    /// hardCheck reads the socket itself; otherwise the flag is read, which is false during
    /// teardown.
    /// </summary>
    public bool Connected(bool hardCheck = false) {
      if (hardCheck) {
        if (_tcpClient != null)
          return _tcpClient.Connected;
        return false;
      }
      return IsConnected;
    }

    internal bool ExceededMaxAckTime() {
      // With the default of 5, a message written 5.2 seconds ago with no reply yet gives true.
      return ((DateTime.Now-_lastTransmit).TotalSeconds > MaxAckWaitSeconds);
    }

    public async Task SendLoop() {
      var ns = _tcpClient.GetStream();
      try {
        while ((_tcpClient?.Connected ?? false) && !_localCancelSrc.IsCancellationRequested) {
          // Can we transmit data
          if (!_pendingAck) {
            // TryPeek leaves the message in the queue; only ReadLoop removes it, when a reply
            // arrives.
            if (_outbound.TryPeek(out JalvaroMessage schMsg)) {
              try {
                // Set before the write so that a fast reply, which clears the flag in ReadLoop, is
                // not overwritten afterwards.
                _pendingAck = true;
                _lastTransmit = DateTime.Now;
                byte[] buffer = schMsg.ToByteArray();
                // Also recorded before the write, so a reply that arrives quickly is compared
                // against this id.
                _lastMessageId = schMsg.MessageId;
                _lastXmitMessage = schMsg.ToString();
                await ns.WriteAsync(buffer, 0, buffer.Length, _localCancelSrc.Token);
                await ns.FlushAsync(_localCancelSrc.Token);
                TransmitDataEventHandler?.Invoke(this, new TransmitDataArgs()
                {
                  InterfaceId = InterfaceId,
                  MessageId = schMsg.MessageId,
                  Message = schMsg.ToString(),
                  MessageFunc = (SchFunctionTypes)schMsg.FunctionType
                });
                Log($"> ({schMsg.MessageId}) {schMsg.ToString()}", LogType.Debug);
              }
              catch (TaskCanceledException) {
							  Log("Send Task Cancelled", LogType.Debug);
                return;
              }
              catch (Exception exc) {
                Log($"Exception in Send Task: {exc.Message}", LogType.Error);
                return;
              }
            }
          }
          // Lets check if we are waiting for a response and we've exceeded the max wait seconds
          else if (ExceededMaxAckTime() && !_cancellingComm) {
            Log($"Warning: Acknowledgment not recieved past the maximum wait time of {MaxAckWaitSeconds} seconds.", LogType.Warning);
            _pendingAck = false;
            _ = Task.Run(() => { return CancelCommunication(true); });
            
            // Give CancelComm a chance to fire up and exit
            await Task.Delay(TimeSpan.FromMilliseconds(500));
          }

          // Polls every 50 ms while idle; cancelling the token during the delay throws
          // TaskCanceledException, which ends the loop.
          if (_outbound.IsEmpty && !_localCancelSrc.IsCancellationRequested)
            await Task.Delay(TimeSpan.FromMilliseconds(50), _localCancelSrc.Token);

          // With the default of 120, an idle connection gets an ImAlive written directly to the
          // stream about 120 seconds after the last write, bypassing the queue.
          if (!_pendingAck && ((DateTime.Now - _lastTransmit).TotalSeconds > AliveTimeSeconds) && !_cancellingComm) {
            // Let's send a keep alive message.
            Log($"Sending I'm Alive message due to no activity in the last {AliveTimeSeconds} seconds.", LogType.Debug);
            JalvaroMessage schMsg = new JalvaroMessage(SchFunctionTypes.ImAlive, "");
            _lastTransmit = DateTime.Now;
            byte[] buffer = schMsg.ToByteArray();
            _lastMessageId = schMsg.MessageId;
            _lastXmitMessage = schMsg.ToString();
            // Keep-alive does not block the queue, and ReadLoop leaves the queue alone on its
            // reply.
            _pendingAck = false;
            await ns.WriteAsync(buffer, 0, buffer.Length, _localCancelSrc.Token);
            await ns.FlushAsync(_localCancelSrc.Token);
            TransmitDataEventHandler?.Invoke(this, new TransmitDataArgs()
            {
              InterfaceId = InterfaceId,
              MessageId = schMsg.MessageId,
              Message = schMsg.ToString(),
              MessageFunc = SchFunctionTypes.ImAlive
            });
            Log($"> ({schMsg.MessageId}) {schMsg.ToString()}", LogType.Debug);
          }

        }
      }
      catch (TaskCanceledException) {
        Log("Send Thread canceled", LogType.Debug);
      }
      catch (Exception exc) {
        Log($"Exception in Send Task: {exc.Message}", LogType.Error);
      }
      finally {
        // Any exit from the loop closes the stream and, unless a teardown is already running,
        // starts one with retry.
        ns.Close();
        ns.Dispose();
        Log("Exiting Send Thread", LogType.Debug);
        if (!_cancellingComm) {
          Log("Kicking off the Cancellation Thread from the SendLoop exiting", LogType.Debug);
          // Started through Task.Run and not awaited, since CancelCommunication itself awaits this
          // loop's task.
          _ = Task.Run(()=> { return CancelCommunication(true); });
        }
      }
    }

    public async Task ReadLoop() {
      int bytesRead;
      // A whole frame, terminator included, must fit in these 4096 bytes.
      byte[] buffer = new byte[4096];
      var ns = _tcpClient.GetStream();
      try {
        while ((_tcpClient?.Connected ?? false) && !_localCancelSrc.IsCancellationRequested) {
          try {
            // Reads up to a 6-byte header; fewer bytes can come back, and the byte-by-byte read
            // below then goes on from there.
            bytesRead = await ns.ReadAsync(buffer, 0, 6, _localCancelSrc.Token);
            // A zero-byte read means the remote side closed the connection; it is reported as
            // InvalidHeader and ends the loop.
            if (bytesRead == 0) {
              CommResponseEventHandler?.Invoke(this, new CommResponseArgs() { InterfaceId = InterfaceId, ResponseType = CommResponse.InvalidHeader });
              Log("ReadLoop - reading header bytesRead is 0 - exiting loop", LogType.Debug);
              break;
            }
            // Read entire message
            int buffOffset = bytesRead;
            bool exceedsBuffer = false;
            // Reads one byte at a time until a byte of value 3 arrives. The terminator is stored
            // at buffOffset without advancing it, so for a terminator at index 20 the frame length
            // is 21.
            do {
              // A full buffer with no terminator is reported as InvalidMessage and ends the loop,
              // which leads to teardown and a reconnection.
              if (buffOffset >= buffer.Length) {
                exceedsBuffer = true;
                break;
              }
              bytesRead = await ns.ReadAsync(buffer, buffOffset, 1, _localCancelSrc.Token);
              if (bytesRead > 0) {
                if (buffer[buffOffset] == (byte)3)
                  break;
                buffOffset++;
              }
            } while (bytesRead > 0);

            if (exceedsBuffer) {
              CommResponseEventHandler?.Invoke(this, new CommResponseArgs() { InterfaceId = InterfaceId, ResponseType = CommResponse.InvalidMessage });
              Log($"ReadLoop - message exceeds the receive buffer of {buffer.Length} bytes - exiting loop", LogType.Error);
              break;
            }

						// The length buffOffset + 1 includes the terminator byte.
						var responseMsg = new PortResponseMsg(buffer, buffOffset + 1);

            if (!responseMsg.IsValid) {
              CommResponseEventHandler?.Invoke(this, new CommResponseArgs() { InterfaceId = InterfaceId, ResponseType = CommResponse.InvalidMessage, MessageId = responseMsg.MessageId, Response = responseMsg.Message,  ErrCode = responseMsg.ErrorCode, ErrMsg = responseMsg.ErrorMessage});
              Log($"Invalid response from server: {responseMsg.Message}", LogType.Error);
            }
            else {
              Log($"< {responseMsg.Message}", LogType.Debug);
              // A valid reply with an unexpected id is reported as InvalidId and raises no import
              // status.
              if (responseMsg.MessageId != _lastMessageId) {
                CommResponseEventHandler?.Invoke(this, new CommResponseArgs() 
                { 
                  InterfaceId = InterfaceId, 
                  ResponseType = CommResponse.InvalidId, 
                  MessageId = responseMsg.MessageId, 
                  Response = responseMsg.Message,
                  ErrCode = responseMsg.ErrorCode,
                  ErrMsg = responseMsg.ErrorMessage
                });

                Log($"Invalid Response ID from server ({responseMsg.MessageId}). Expecting {_lastMessageId}.", LogType.Debug);
              }
              else {
                // Import status is raised only for valid replies whose id matches the last message
                // sent.
                if (ImportStatusEventHandler != null) {
                  ImportStatusEventHandler(this, new SchImportStatusArgs()
                  {
                    InterfaceId = InterfaceId,
                    CommandNo = responseMsg.FunctionType,
                    ErrCode = responseMsg.ErrorCode,
                    ErrMessage = responseMsg.ErrorMessage,
                    MessageId = responseMsg.MessageId,
                    UniqueKey = Util.ExtractUniqueKeyFromMessage(_lastXmitMessage)
                  });
                }
              }

            }
            // Any reply but a keep-alive's, even invalid or with the wrong id, removes the head
            // message and frees the sender for the next one.
            if (responseMsg.ResponseType != SchFunctionTypes.ImAliveAck) {
              _outbound.TryDequeue(out _);
              _pendingAck = false;
            }
          }
          catch (TaskCanceledException) {
            Log("Read Task is canceled.", LogType.Debug);
            break;
          }
          catch (Exception exc) {
            Log($"Exception in Read Task: {exc.Message}", LogType.Debug);
            break;
          }
        }
      }
      finally {
        ns.Close();
        ns.Dispose();
        // As in SendLoop, ending this loop starts a teardown with retry unless one is already
        // running.
        if (!_cancellingComm) {
          Log("Kicking off the cancellation Thread from ReadLoop.", LogType.Debug);
          _ = Task.Run(() => { return CancelCommunication(true); });
        }
        Log("Exiting Read Loop", LogType.Debug);
      }
    }

    /// <summary>
    /// Tears down the connection. Calls made while a teardown is running return at once. The order
    /// is: cancel the token, wait for both loops, close and drop the client, raise Disconnected,
    /// then optionally restart the retry loop.
    /// </summary>
    public async Task CancelCommunication(bool kickOffRetry = false) {
      if (!_cancellingComm) {
        _cancellingComm = true;
        // Set at the start, so IsRetryingComm reports true from the start of a teardown that will
        // retry.
        _retryingComm = kickOffRetry;
        try {
          _localCancelSrc.Cancel();
          Log("Cancelling Tasks...", LogType.Debug);
          var allTasks = new List<Task>();
          if (_readTask != null)
            allTasks.Add(_readTask);
          if (_writeTask != null)
            allTasks.Add(_writeTask);

          if (allTasks.Count > 0) {
          // Waits for both loops to finish closing their streams before the client is closed.
          await Task.WhenAll(allTasks.ToArray());
            Log("Tasks Cancelled.", LogType.Debug);
          }
          _tcpClient?.Close();
          _tcpClient = null;
          _readTask = null;
          _writeTask = null;
          IsConnected = false;
          Log("TCP Communication is now shutdown.", LogType.Debug);
          CommStatusEventHandler?.Invoke(this, new SchCommEventArgs()
          {
            CommStatus = CommStatus.Disconnected,
            IPAddress = IpAddress,
            Port = IpPort,
            InterfaceId = InterfaceId
          });

          if (kickOffRetry) {
            Log("Kicking off the Retry Loop", LogType.Debug);
            // Started without awaiting, so teardown finishes now; the retry loop waits
            // RetrySeconds before its first attempt.
            Task.Run(() => {
              _ = StartConnectionRetryLoop();
            });
          }
        }
        finally {
          // Cleared even if teardown throws, so a later call can run.
          _cancellingComm = false;
        }
      }
    }

    public bool VerboseLogging { get; set; }

    internal void Log(string msg, LogType logtype = LogType.Debug) {
        // Every line is prefixed with the interface id, for example "3:Connection retry 1".
        SiLogger.LogMessage($"{InterfaceId}:{msg}", logtype);

    }

		internal void LogVerbose(string msg, LogType logtype = LogType.Debug) {
      if (VerboseLogging)
        SiLogger.LogMessage($"{InterfaceId}:{msg}", logtype);
    }
  }
}
