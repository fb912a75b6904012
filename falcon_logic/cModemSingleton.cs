/*
 * Owns the single serial port used to talk to the modem and exposes blocking calls that write AT
 * commands and read the replies byte by byte. Every public method takes the same static lock and
 * creates the port on first use from the configured port name, with 8 data bits, no parity, one
 * stop bit, ASCII encoding and 500 ms read and write timeouts. Each method also switches the baud
 * rate when a different one is requested and opens the port if it is closed. SendIridiumData
 * chains several commands with retries, using the private GetResponse to read single lines, and
 * ResetModem closes and forgets the port so the next call builds it again. Timeouts are caught and
 * mostly turned into empty or partial results instead of exceptions.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace rendara
{
    /// <summary>
    /// Access goes through Instance; the private constructor and the Lazy field ensure a single
    /// object, while the port itself lives in static fields.
    /// </summary>
    public sealed class cModemSingleton
    {
        /// <summary>
        /// Null until the first call and again after ResetModem; it is only read or written while
        /// _modemPortLocker is held.
        /// </summary>
        private static SerialPort _modemPort = null;

        private static readonly object _modemPortLocker = new Object();
        private static readonly object _syncLocker = new object();

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even if several threads ask
        /// for it at the same time.
        /// </summary>
        private static readonly Lazy<cModemSingleton> lazy = new Lazy<cModemSingleton>(() => new cModemSingleton());

        public static cModemSingleton Instance { get { return lazy.Value; } }

        private cModemSingleton()
        {

        }

        /// <summary>
        /// Reads one line from the port without sending anything first and returns it with its CR
        /// LF kept. On a read timeout or a "temporarily unavailable" error it logs the event and
        /// returns whatever bytes arrived. Other errors return "ERR: (partial text) " followed by
        /// the exception text.
        /// </summary>
        public string GetIridiumGPSData(cCommon.eModemTypes pModemType, int pBaudRate)
        {
            string lGPSData = string.Empty;
            lock (_modemPortLocker)
            {
                try
                {
                    if (_modemPort == null)
                    {
                        _modemPort = new SerialPort();
                        _modemPort.PortName = cLogicLayer.Config.ModemPort;
                        _modemPort.BaudRate = pBaudRate;
                        _modemPort.Parity = Parity.None;
                        _modemPort.DataBits = 8;
                        _modemPort.StopBits = StopBits.One;
                        _modemPort.WriteTimeout = 500;
                        _modemPort.ReadTimeout = 500;
                        _modemPort.Handshake = Handshake.None;
                        _modemPort.Encoding = Encoding.ASCII;
                    }
                    else
                    {
                        // The baud rate is only compared for an existing port. For a quake modem
                        // the hardware mode is set first: true when the new rate is 19200, false
                        // otherwise.
                        if (_modemPort.BaudRate != pBaudRate)
                        {
                            if (pModemType == cCommon.eModemTypes.quake)
                            {
                                cHardwareAPI.SetQuakeMode(pBaudRate == 19200);
                            }
                            _modemPort.BaudRate = pBaudRate;
                        }
                    }
                    if (!_modemPort.IsOpen)
                        _modemPort.Open();
                    // ReadByte returns -1 at end of stream, which the cast turns into 255, so the
                    // loop ends on that value just as it does on a real 0xFF byte.
                    byte lNextByte = (byte)_modemPort.ReadByte();
                    byte lLastByte = 0;
                    while (lNextByte != 255)
                    {
                        if (lNextByte != 0)  // ignore NULLs
                            lGPSData += ((char)lNextByte).ToString();
                        // Stops right after a CR (13) followed by an LF (10); e.g. the bytes 'G',
                        // 'P', 13, 10 give the four-character string GP plus CR LF.
                        if ((lLastByte == 13) && (lNextByte == 10))
                        {
                            break;
                        }
                        lLastByte = lNextByte;
                        lNextByte = (byte)_modemPort.ReadByte();
                    }
                }
                catch (Exception ex)
                {
                    if (ex is TimeoutException)
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " MODEM: Timeout in GetGPSData.");
                    else if ((ex is SystemException) && (ex.Message.Contains("temporarily unavailable")))
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " MODEM: Temporarily unavailable.");
                    else
                        lGPSData = "ERR: (" + lGPSData + ") " + ex.ToString();

                }
            }
            return lGPSData;
        }

        /// <summary>
        /// Clears both port buffers, writes AT+SBDRB, waits half a second and reads the first
        /// complete line through GetResponse; that line is written to the console.
        /// </summary>
        public byte[] ReceiveIridiumData(int pBaudRate)
        {
            byte[] lData = new byte[0];
            lock (_modemPortLocker)
            {
                try
                {
                    if (_modemPort == null)
                    {
                        _modemPort = new SerialPort();
                        _modemPort.PortName = cLogicLayer.Config.ModemPort;
                        _modemPort.BaudRate = pBaudRate;
                        _modemPort.Parity = Parity.None;
                        _modemPort.DataBits = 8;
                        _modemPort.StopBits = StopBits.One;
                        _modemPort.WriteTimeout = 500;
                        _modemPort.ReadTimeout = 500;
                        _modemPort.Handshake = Handshake.None;
                        _modemPort.Encoding = Encoding.ASCII;
                    }
                    else
                    {
                        // Unlike GetIridiumGPSData, a rate change here always turns quake mode on,
                        // regardless of modem type.
                        if (_modemPort.BaudRate != pBaudRate)
                        {
                            cHardwareAPI.SetQuakeMode(true);
                            _modemPort.BaudRate = pBaudRate;
                        }
                    }

                    if (!_modemPort.IsOpen)
                        _modemPort.Open();

                    // Discarding old input first stops a leftover line from an earlier command
                    // from being read as this command's reply.
                    _modemPort.DiscardInBuffer();
                    _modemPort.DiscardOutBuffer();
                    _modemPort.Write("AT+SBDRB\r");


                    Thread.Sleep(500);
                    string lResponse = string.Empty;



                    // An empty exit string makes GetResponse return the first CR LF terminated
                    // line, trimmed, or the empty string on a timeout.
                    lResponse = GetResponse(string.Empty, false);

                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " MODEM DEBUG: Got response " + lResponse);

                }
                catch (Exception ex)
                {
                   // A read timeout is swallowed here without logging.
                   if (ex is TimeoutException)
                    {
                    }
                   else if ((ex is SystemException) && (ex.Message.Contains("temporarily unavailable")))
                       Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " MODEM: Temporarily unavailable.");
                }
                return lData;
            }
        }

        /// <summary>
        /// Loads pData into the modem with AT+SBDWB and the checksummed payload, then runs up to
        /// five AT+SBDIX sessions until one reports a status of 4 or below. It copies the session
        /// numbers into the ref parameters, then tries up to five times to clear the outgoing
        /// buffer with AT+SBDD0. Returns true once a session has succeeded, even if clearing the
        /// buffer never got an answer. Returns false when the modem never confirms the write or
        /// every session attempt fails.
        /// </summary>
        public bool SendIridiumData(byte[] pData, int pBaudRate, ref int pMOMSN, ref int pMTMSN, ref int pMTLength, ref int pMTQueued)
        {
            bool lResult = false;
            lock (_modemPortLocker)
            {
                try
                {
                    if (_modemPort == null)
                    {
                        _modemPort = new SerialPort();

                        _modemPort.PortName = cLogicLayer.Config.ModemPort;
                        _modemPort.BaudRate = pBaudRate;
                        _modemPort.Parity = Parity.None;
                        _modemPort.DataBits = 8;
                        _modemPort.StopBits = StopBits.One;
                        _modemPort.WriteTimeout = 500;
                        _modemPort.ReadTimeout = 500;
                        _modemPort.Handshake = Handshake.None;
                        _modemPort.Encoding = Encoding.ASCII;

                    }
                    else
                    {
                        if (_modemPort.BaudRate != pBaudRate)
                        {
                            cHardwareAPI.SetQuakeMode(true);
                            _modemPort.BaudRate = pBaudRate;
                        }
                    }

                    if (!_modemPort.IsOpen)
                        _modemPort.Open();

                    _modemPort.DiscardInBuffer();
                    _modemPort.DiscardOutBuffer();

                    cLogicLayer.WriteDebugLog("Sending data to modem", cCommon.eDebugLevels.detail);
                    // send the binary buffer
                    _modemPort.Write("AT+SBDWB=" + pData.Length.ToString() + "\r");
                    // The pause lets the modem answer the write command before the payload bytes
                    // follow. The length in that command is counted from pData, not from the
                    // checksummed buffer written below.
                    Thread.Sleep(1000);

                    byte[] lFullMessage = cCommon.AddChecksum(pData);

                    _modemPort.Write(lFullMessage, 0, lFullMessage.Length);
                    cLogicLayer.WriteDebugLog("Data written to modem buffer", cCommon.eDebugLevels.detail);
                    Thread.Sleep(500);
                    string lResponse = string.Empty;




                    // Up to six reads wait for a line that is exactly "0". GetResponse in exact
                    // mode skips other lines, so an empty result means no such line arrived within
                    // its limits, and the sixth empty read returns false.
                    for (int v = 0; v <= 5; v++)
                    {
                        lResponse = GetResponse("0", true);

                        

                        if (lResponse != string.Empty)
                        {
                            // The check at i == 5 comes before sending, so at most five AT+SBDIX
                            // sessions are tried (i = 0 to 4) before the method gives up with
                            // false.
                            for (int i = 0; i <= 5; i++)
                            {


                                if (i == 5)
                                    return false;

                                cLogicLayer.WriteDebugLog("Perform SBD session", cCommon.eDebugLevels.detail);
                                _modemPort.Write("AT+SBDIX\r");
                                // In partial mode GetResponse returns the first complete line,
                                // whether or not it contains +SBDIX.
                                lResponse = GetResponse("+SBDIX", false);

                                cLogicLayer.WriteDebugLog("Got response: " + lResponse, cCommon.eDebugLevels.detail);

                                if (lResponse.Trim() != string.Empty)
                                {
                                    // Keeps the text after the first space and removes every
                                    // space; e.g. "+SBDIX: 0, 12, 1, 5, 20, 0" becomes
                                    // "0,12,1,5,20,0", which splits into six parts.
                                    if (lResponse.Contains(" "))
                                        lResponse = lResponse.Substring(lResponse.IndexOf(" ")).Replace(" ", string.Empty);

                                    cLogicLayer.WriteDebugLog("Checking SBDIX response: " + lResponse, cCommon.eDebugLevels.detail);
                                    string[] lParts = lResponse.Split(',');
                                    cLogicLayer.WriteDebugLog("Got " + lParts.Length.ToString() + " SBDIX response parts.", cCommon.eDebugLevels.detail);
                                    // A reply counts as a completed session only with exactly six
                                    // fields and a first field of 0 to 4; anything else waits a
                                    // second and retries. If a field being converted is not
                                    // numeric, Convert.ToInt32 throws, and the catch below ends
                                    // the method with the current lResult.
                                    if ((lParts.Length != 6) || (Convert.ToInt32(lParts[0]) > 4))
                                    {
                                        cLogicLayer.WriteDebugLog("Failed to complete +SBDIX: [" + lParts[0].ToString() + "]", cCommon.eDebugLevels.detail);
                                        Thread.Sleep(1000);
                                        continue;
                                    }
                                    else
                                    {
                                        lResult = true;
                                        // With the example reply, pMOMSN becomes 12, pMTMSN
                                        // becomes 5 because the third field is 1, pMTLength
                                        // becomes 20 and pMTQueued becomes 0. When the third field
                                        // is not 1, pMTMSN keeps the caller's value.
                                        pMOMSN = Convert.ToInt32(lParts[1]);
                                        if (Convert.ToInt32(lParts[2]) == 1)
                                            pMTMSN = Convert.ToInt32(lParts[3]);
                                        pMTLength = Convert.ToInt32(lParts[4]);
                                        pMTQueued = Convert.ToInt32(lParts[5]);

                                        // ok, try to clear binary transmit buffer
                                        cLogicLayer.WriteDebugLog("Clearing modem outgoing buffer", cCommon.eDebugLevels.detail);
                                        // As with the session loop, at most five AT+SBDD0 attempts
                                        // are made; reaching j == 5 returns true, since lResult is
                                        // already set.
                                        for (int j = 0; j <= 5; j++)
                                        {
                                            if (j == 5)
                                                return lResult;

                                            _modemPort.Write("AT+SBDD0\r");
                                            lResponse = GetResponse("0", true);
                                            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Got response: " + lResponse);
                                            if (lResponse.Trim() != string.Empty)
                                                break;

                                            cLogicLayer.WriteDebugLog("No valid response yet for SBDD0...", cCommon.eDebugLevels.detail);
                                            Thread.Sleep(1000);
                                        }

                                        // Leaves the session loop after success; the break that
                                        // follows then leaves the outer loop, and lResult is
                                        // returned.
                                        break;
                                    }
                                }
                                else
                                {
                                    cLogicLayer.WriteDebugLog("No valid response yet for SBDIX...", cCommon.eDebugLevels.detail);
                                    Thread.Sleep(1000);
                                }
                            }
                            break;
                        }
                        else
                        {
                            if (v == 5)
                                return false;
                            cLogicLayer.WriteDebugLog("No valid response yet for SBDWB...", cCommon.eDebugLevels.detail);
                            Thread.Sleep(500);
                        }
                    }
                }

                catch (Exception ex)

                {
                    // A timeout ends the method quietly with the current lResult.
                    if (ex is TimeoutException)
                     {
                     }
                        else if ((ex is SystemException) && (ex.Message.Contains("temporarily unavailable")))
                            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " MODEM: Temporarily unavailable.");
                }
                return lResult;
            }
        }

        /// <summary>
        /// Reads lines from the port without locking, so callers must hold _modemPortLocker and
        /// have opened the port, as SendIridiumData and ReceiveIridiumData do. With an empty
        /// pExitResponse the first line is returned. In exact mode lines are read until one trims
        /// to pExitResponse, and in partial mode the first line is returned whether it matches or
        /// not. Any exception, or passing the five-second limit, returns the empty string.
        /// </summary>
        private string GetResponse(string pExitResponse, bool pExactMatch)
        {
            string lLine = string.Empty;
            // The five-second limit is only checked after a byte arrives. If the modem goes quiet,
            // the 500 ms read timeout throws first and the catch returns the empty string.
            DateTime lLimit = DateTime.UtcNow.AddSeconds(5);

            try
            {


                byte lNextByte = (byte)_modemPort.ReadByte();
                byte lLastByte = 0;
                while (lNextByte != 255)
                {
                    if (lNextByte != 0)  // ignore NULLs
                        lLine += ((char)lNextByte).ToString();
                    if ((lLastByte == 13) && (lNextByte == 10))
                    {
                        cLogicLayer.WriteDebugLog(lLine, cCommon.eDebugLevels.detail);
                        if (pExitResponse != string.Empty)
                        {
                            if ((pExactMatch == true) && (lLine.Trim() == pExitResponse))
                            {
                                cLogicLayer.WriteDebugLog("Got exact expected response.", cCommon.eDebugLevels.detail);
                                return lLine.Trim();
                            }

                            if ((pExactMatch == false) && (lLine.Contains(pExitResponse)))
                            {
                                cLogicLayer.WriteDebugLog("Got partial expected response.", cCommon.eDebugLevels.detail);
                                return lLine.Trim();
                            }

                            if (pExactMatch == false)
                            {
                                cLogicLayer.WriteDebugLog("No expected response.", cCommon.eDebugLevels.detail);
                                return lLine.Trim();
                            }
                        }
                        else
                            return lLine.Trim();
                        // Reached only in exact mode with a non-matching line, which is dropped
                        // before reading on.
                        lLine = string.Empty;
                    }
                    lLastByte = lNextByte;
                    lNextByte = (byte)_modemPort.ReadByte();

                    if (DateTime.UtcNow > lLimit)
                    {
                        cLogicLayer.WriteDebugLog("SBD mode timeout.", cCommon.eDebugLevels.detail);
                        return string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is TimeoutException)
                {
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " MODEM: Timeout.");
                }
                else if ((ex is SystemException) && (ex.Message.Contains("temporarily unavailable")))
                    Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " MODEM: Temporarily unavailable.");
                else
                    lLine = "ERR: (" + lLine + ") " + ex.ToString();

            }
            return string.Empty;
        }

        /// <summary>
        /// Sends pATCommand with a trailing CR and collects every non-NULL byte that follows,
        /// across lines, until a 255 byte, a read timeout, or pTimeoutSeconds elapse; 0 seconds
        /// means no overall limit. When the modem stops sending, ReadByte throws after 500 ms of
        /// silence, that timeout is swallowed, and the text gathered so far is returned. Other
        /// errors return "ERR: (partial text) " plus the exception.
        /// </summary>
        public string ProcessATCommand(cCommon.eModemTypes pModemType, string pATCommand, int pBaudRate, int pTimeoutSeconds)
        {
            string lResponse = string.Empty;
            lock (_modemPortLocker)
            {
                try
                {
                    if (_modemPort == null)
                    {
                        _modemPort = new SerialPort();
                        _modemPort.PortName = cLogicLayer.Config.ModemPort;
                        _modemPort.BaudRate = pBaudRate;
                        _modemPort.Parity = Parity.None;
                        _modemPort.DataBits = 8;
                        _modemPort.StopBits = StopBits.One;
                        _modemPort.WriteTimeout = 500;
                        _modemPort.ReadTimeout = 500;
                        _modemPort.Handshake = Handshake.None;
                        _modemPort.Encoding = Encoding.ASCII;
                    }
                    else
                    {
                        if (_modemPort.BaudRate != pBaudRate)
                        {
                            if (pModemType == cCommon.eModemTypes.quake)
                                cHardwareAPI.SetQuakeMode(true);
                            _modemPort.BaudRate = pBaudRate;
                        }
                    }

                    if (!_modemPort.IsOpen)
                        _modemPort.Open();

                    _modemPort.DiscardInBuffer();
                    _modemPort.DiscardOutBuffer();
                    _modemPort.Write(pATCommand + "\r");

                    byte lNextByte = (byte)_modemPort.ReadByte();
                    // The limit is measured from after the first byte has arrived, so the wait for
                    // that first byte is bounded only by the 500 ms read timeout.
                    DateTime lLimit = DateTime.UtcNow.AddSeconds(pTimeoutSeconds);
                    while (lNextByte != 255)
                    {
                        if (lNextByte != 0)  // ignore NULLs
                            lResponse += ((char)lNextByte).ToString();
                        lNextByte = (byte)_modemPort.ReadByte();
                        if (pTimeoutSeconds != 0)
                          if (DateTime.UtcNow > lLimit)
                          {
                              Console.WriteLine("********* ProcessATCommand timeout. [" + lResponse + "]");
                              break;
                          }
                    }
                    
                    cLogicLayer.WriteDebugLog("Response: " + lResponse, cCommon.eDebugLevels.detail);
                }

                catch (System.Exception ex)

                {
                    if (ex is TimeoutException)
                    {
                    }
                    else if ((ex is SystemException) && (ex.Message.Contains("temporarily unavailable")))
                        Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " MODEM: Temporarily unavailable.");
                    else
                        lResponse = "ERR: (" + lResponse + ") " + ex.ToString();

                }
            }
            return lResponse;
        }

        /// <summary>
        /// Closes the port and clears the reference under the same lock, so the next call creates a
        /// new port with the current configured name and the requested baud rate.
        /// </summary>
        public void ResetModem()
        {
            lock (_modemPortLocker)
            {
                if (_modemPort != null)
                    _modemPort.Close();
                _modemPort = null;
            }
        }
    }
}
