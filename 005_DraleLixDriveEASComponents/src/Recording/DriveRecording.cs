/*
 * Configures a drive's data recorder through text commands, arms it, reads its status and uploads
 * the recorded signals into a RecordingData keyed by signal index. ConfigureRecording clears the
 * recorder, writes the signal list (RV entries and the RC bit mask), the trigger parameters, the
 * resolution and the length, and stores the trigger code that StartRecording later sends as RR.
 * UploadRecordingData reads RC and RL back from the drive and fetches each signal with BH
 * commands. The samples arrive either as hex text, decoded by GetHeaders and FormDataArray, or on
 * Titan hardware as binary, decoded by GetTitanHeaders and FormDataArrayOnTitan. Two fields are
 * shared across these calls: _GPoint is the write position in the current signal's array across
 * chunks, and _isStop, set by StopRecorder, makes upload loops quit. Upload progress is reported
 * as a percentage through AcceptResultEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using DraleLix.Drive.EASComponents;

namespace DraleLix.Drive.EASComponents.Recording
{
    public class DriveRecording : IDriveRecording
    {

#region Properties

        public IDriveCommunication Communication { get; set; }
        /// <summary>
        /// Trigger code from FormTrigger: 0 when a trigger command failed, 2 for Immediate and
        /// Combination, 3 otherwise (including no TriggerSetup). StartRecording sends it as RR, so
        /// it defaults to 0 if ConfigureRecording was never called.
        /// </summary>
        public int Condition { get; set; }

#endregion

#region Fields

        /// <summary>
        /// Backing delegate for AcceptResultEvent; it is invoked with the boxed progress percentage
        /// as sender and null event args.
        /// </summary>
        private EventHandler _AcceptResultEvent;
        /// <summary>
        /// Next index to fill in the current signal's array; UploadRecordingData resets it per
        /// signal and the decoders advance it, so successive chunks append instead of overwriting.
        /// </summary>
        private int _GPoint;
        /// <summary>
        /// Consulted only when Communication.CommunicationInfo is null, to decide whether the CAN
        /// upload path is used.
        /// </summary>
        private bool _isFromCAN;
        /// <summary>
        /// Within this class it is set only by StopRecorder; the upload loops check it before each
        /// request and return early.
        /// </summary>
        public bool _isStop;

#endregion

#region Events

        public event EventHandler AcceptResultEvent
        {
            add
            {
                EventHandler _event;
                var _result = _AcceptResultEvent;
                // Compare-and-swap loop: if another thread changed the delegate between the read
                // and the swap, CompareExchange returns that newer value and the combine is
                // retried on it, so concurrent subscriptions are not lost.
                do
                {
                    _event = _result;
                    var _new_event = (EventHandler)Delegate.Combine(_event, value);
                    _result = Interlocked.CompareExchange<EventHandler>(
                                                        ref _AcceptResultEvent, _new_event, _event);
                } while (_result != _event);
            }

            remove
            {
                EventHandler _event;
                var _result = _AcceptResultEvent;
                // Same compare-and-swap retry as add, with Delegate.Remove instead of Combine.
                do
                {
                    _event = _result;
                    var _new_event = (EventHandler)Delegate.Remove(_event, value);
                    _result = Interlocked.CompareExchange<EventHandler>(
                                             ref _AcceptResultEvent, _new_event, _event);
                } while (_result != _event);

            }
        }

#endregion

#region Constructors

        public DriveRecording(IDriveCommunication communication)
            :this(communication,false)
        {

        }

        /// <summary>
        /// isFromCAN selects the CAN upload path only when the communication object carries no
        /// CommunicationInfo.
        /// </summary>
        public DriveRecording(IDriveCommunication communication,bool isFromCAN)
        {
            Communication = communication;
            _isFromCAN = isFromCAN;
        }

#endregion

#region Functions

        /// <summary>
        /// RR=0 goes out first and throws through SendRecorderCommand on failure, while FormRc and
        /// FormTrigger report failures only by their return values. If the trigger code is 0, RC,
        /// RG and RL are never written and false is returned. For two signals, RV[1] and RV[2] are
        /// written and RC=3 is sent.
        /// </summary>
        public bool ConfigureRecording(RecordingSetup setup)
        {
            string output;
            IDriveErrorObject error;
            SendRecorderCommand("RR=0", out output, out error, 500);

            var rc = FormRc(setup);
            this.Condition = FormTrigger(setup);
            if (this.Condition == 0)
            {
                return false;
            }

            var input = "RC=" + rc;
            SendRecorderCommand(input, out output, out error, 500);

            // The cast makes TimeResolution go out as a plain number after RG=.
            input = "RG=" + (uint)setup.TimeResolution;
            SendRecorderCommand(input, out output, out error, 500);

            input = "RL=" + setup.RecordingLength;
            SendRecorderCommand(input, out output, out error, 500);

            return true;
        }

        /// <summary>
        /// Unlike the configuration commands, a failed RR here returns false instead of throwing
        /// RecorderAPIException.
        /// </summary>
        public bool StartRecording()
        {
            string output;
            var input = "RR=" + this.Condition;
            IDriveErrorObject error;
            var result = this.Communication.SendCommandAnalizeError(input, out output, out error, 500);
            if (!result)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends SR and decodes the reply through the private overload; a failed send throws rather
        /// than returning a status.
        /// </summary>
        public RecordingStatus GetRecordingStatus()
        {
            string output;
            IDriveErrorObject error;
            SendRecorderCommand("SR", out output, out error, 500);

            return GetRecordingStatus(output);
        }

        /// <summary>
        /// Reads RC and RL back from the drive rather than trusting the last setup. Each reply is
        /// parsed as decimal first, then as hex. The loop uses i as the bit in the BH mask, so the RC
        /// bits must be contiguous from bit 0, as FormRc builds them; the key in Data is the signal
        /// index that RV[i+1] holds for that bit.
        /// </summary>
        public RecordingData UploadRecordingData()
        {
            var data = new RecordingData();
            string rcStr;
            IDriveErrorObject error;
            SendRecorderCommand("RC", out rcStr, out error, 2500  );
            var rcVal = 0;
            if (!DriveCommunication.TryParseInt32(rcStr, out rcVal))
            {
                DriveCommunication.TryParseHexInt32(rcStr, out rcVal);
            }
            // The signal count is the number of set bits in RC; RC=7 gives three signals, read as
            // bits 0, 1 and 2.
            var signalNumber = NumberOfSetBits(rcVal);

            #region Get the length of the recording
            rcVal = 0;
            SendRecorderCommand("RL", out rcStr, out error, 2500);
            if (!DriveCommunication.TryParseInt32(rcStr, out rcVal))
            {
                DriveCommunication.TryParseHexInt32(rcStr, out rcVal);
            }
            var recordingLength = rcVal;
            #endregion

            for (var i = 0; i < signalNumber; i++)
            {
                // Returns null rather than the signals gathered so far once _isStop is set.
                if (this._isStop) return null;
                var dataValues = new double[recordingLength];
                // Restarting _GPoint makes the chunk decoders fill this new array from index 0.
                this._GPoint = 0;
                dataValues.Initialize();
                // Since && binds tighter than ||, the CAN path runs when the link reports CAN, or
                // when there is no CommunicationInfo and the instance was built with isFromCAN.
                if (Communication.CommunicationInfo == null && _isFromCAN || Communication.CommunicationInfo != null && Communication.CommunicationInfo.CommType == CommunicationType.CAN)
                {
                    UploadRecordingDataOnCAN(i, ref dataValues, recordingLength, signalNumber);
                }
                else
                {
                    UploadRecordingData(i, ref dataValues, recordingLength, signalNumber);
                }
                string rvStr;
                int signalIndex;
                // RV[i+1] holds the signal index written by FormRc for bit i, which becomes the
                // key for these samples.
                SendRecorderCommand(string.Format("RV[{0}]", i + 1), out rvStr, out error, 2500);
                DriveCommunication.TryParseInt32(rvStr, out signalIndex);
                data.Data.Add(signalIndex, dataValues);
            }
            return data;
        }

        /// <summary>
        /// The flag is set before RR=-1 is sent, so an upload loop running on another thread stops
        /// at its next check even if the command throws.
        /// </summary>
        public void StopRecorder()
        {
            this._isStop = true;
            string output;
            IDriveErrorObject error;
            SendRecorderCommand("RR=" + -1, out output, out error, 2500);
        }

        #region Private methods

        /// <summary>
        /// The reply is tried as decimal and then as hex, and text that parses as neither yields
        /// ROff. Bits 16 and 17 of the value pick the state: both set is RProgress, 16 alone RWait,
        /// 17 alone REnd, neither ROff. For example 0x30000 gives RProgress and 0x20000 gives REnd.
        /// </summary>
        private RecordingStatus GetRecordingStatus(string input)
        {
            var cond = RecordingStatus.ROff;
            int value;
            if (!DriveCommunication.TryParseInt32(input, out value))
            {
                if (!DriveCommunication.TryParseHexInt32(input, out value))
                {
                    return cond;
                }
            }
            var bytes32 = BitConverter.GetBytes(value);
            var bits32 = new BitArray(bytes32);
            if (bits32.Get(16) && bits32.Get(17))
            {
                cond = RecordingStatus.RProgress;
            }
            else if (bits32.Get(16) && !bits32.Get(17))
            {
                cond = RecordingStatus.RWait;
            }
            else if (!bits32.Get(16) && bits32.Get(17))
            {
                cond = RecordingStatus.REnd;
            }
            else if (!bits32.Get(16) && !bits32.Get(17))
            {
                cond = RecordingStatus.ROff;
            }
            return cond;
        }

        /// <summary>
        /// Turns any failed send into a RecorderAPIException holding the command, the command
        /// joined with the error text, and the error object, so callers don't check return values.
        /// </summary>
        private void SendRecorderCommand(string input, out string output, out IDriveErrorObject error, int timeout = 2500)
        {
            var result = Communication.SendCommandAnalizeError(input, out output, out error, timeout);
            if (!result)
            {
                throw new RecorderAPIException(input, input + " " + error.ToString() , error) { };
            }

        }

        /// <summary>
        /// A valid reply is a 20-character hex header followed by hex items of itemSize characters
        /// each. False means the reply is too short, contains "Error", or has a payload that is not
        /// dataLength*itemSize characters long, and the callers resend on false. On success,
        /// samples are appended to vx from _GPoint.
        /// </summary>
        private bool GetRecHeadBuffer(string input, ref double[] vx)
        {
            if (input.Length < 20)
            {
                return false;
            }
            if (input.IndexOf("Error", 0) > -1)
            {
                return false;
            }
            var headers = GetHeaders(input);
            var str = input.Substring(20);
            if (str.Length != headers.dataLength * headers.itemSize)
            {
                return false;
            }

            FormDataArray(str, headers, ref vx);

            return true;
        }

        /// <summary>
        /// Header text layout: characters 0-1 varType, 2-3 itemSize, 4-7 dataLength, 8-11
        /// timeMultiplier and 12-19 the four bytes of the float scale factor.
        /// </summary>
        private BH_HEAD GetHeaders(string input)
        {
            BH_HEAD headers;

            var temp = "0x" + input.Substring(0, 2);
            headers.varType = ParseHexInt32(temp);

            temp = "0x" + input.Substring(2, 2);
            headers.itemSize = ParseHexInt32(temp);

            temp = "0x" + input.Substring(4, 4);
            headers.dataLength = ParseHexInt32(temp);

            temp = "0x" + input.Substring(8, 4);
            headers.timeMultiplier = ParseHexInt32(temp);

            // The four factor bytes are stored in reverse order before BitConverter.ToSingle, so
            // on a little-endian host the text gives the float most significant byte first:
            // "3F800000" becomes bytes 00 00 80 3F, which is 1.0f.
            var fFactorArr = new short[4];
            for (var i = 0; i < 4; i++)
            {
                temp = "0x" + input.Substring(12 + 2 * i, 2);
                fFactorArr[3 - i] = ParseHexInt16(temp);
            }

            var dArr = new byte[4];
            for (var i = 0; i < dArr.Length; i++)
            {
                dArr[i] = (byte)fFactorArr[i];
            }
            headers.fFactor = BitConverter.ToSingle(dArr, 0);

            return headers;
        }

        /// <summary>
        /// Counts the set bits of a 32-bit value, so 0b1011 gives 3.
        /// </summary>
        private int NumberOfSetBits(int i)
        {
            i = i - ((i >> 1) & 0x55555555);        // add pairs of bits
            i = (i & 0x33333333) + ((i >> 2) & 0x33333333);  // quads
            i = (i + (i >> 4)) & 0x0F0F0F0F;        // groups of 8
            return (i * 0x01010101) >> 24;     // horizontal sum of bytes
        }

        /// <summary>
        /// For each signal k (from 1), RV[k] is set to its SignalIndex and bit k-1 is set in the
        /// result. The first failed write ends the loop and returns the bits set so far: a failure
        /// on the third signal returns 3. An empty SignalData list returns 0.
        /// </summary>
        private int FormRc(RecordingSetup setup)
        {
            var res = 0;

            for (var i = 0; i < setup.SignalData.Count; i++)
            {
                var input = string.Format("RV[{0}]={1}", i + 1, setup.SignalData[i].SignalIndex);

                string output;
                IDriveErrorObject error;
                var result = Communication.SendCommandAnalizeError(input, out output, out error, 1000);
                if (!result)
                {
                    return res;
                }

                var val = 1 << i;
                if (i == 0)
                {
                    res = val;
                }
                else
                {
                    res |= val;
                }

            }

            return res;
        }

        /// <summary>
        /// Sends the trigger parameters and returns 0 as soon as any checked command fails.
        /// Immediate and Combination return 2 early, so no delay or level is sent for them. Begin,
        /// Digital and Analog go on to the delay and return 3, and a null TriggerSetup sends
        /// nothing and returns 3.
        /// </summary>
        private int FormTrigger(RecordingSetup setup)
        {
            var isTitan = this.Communication.ProductInfo.HardwareType == DriveHardwareType.Titan;
            if(setup.TriggerSetup != null)
            {
                var type = (int)setup.TriggerSetup.SetupType;
                string input; string output;
                var isSimpliq = this.Communication.ProductInfo.HardwareType == DriveHardwareType.SimplIQ;
                IDriveErrorObject error;
                switch (setup.TriggerSetup.SetupType)
                {
                    case TriggerSetupType.Immediate:
                        input = "RP[3]=" + type;
                        if (!Communication.SendCommandAnalizeError(input, out output, out error, 500))
                        {
                            return 0;
                        }
                        return 2;
                    case TriggerSetupType.Begin:
                        input = "RP[3]=" + type;
                        if (!Communication.SendCommandAnalizeError(input, out output, out error, 500))
                        {
                            return 0;
                        }
                        break;
                    case TriggerSetupType.Digital:
                        // Digital triggers always put 5 in RP[3]; the mask and polarity then go to
                        // RP[7] and RP[6].
                        input = "RP[3]=5";
                        if (!Communication.SendCommandAnalizeError(input, out output, out error, 500))
                        {
                            return 0;
                        }
                        var shMask = 1;
                        var shPol = 0;
                        // The mask bit is computed per hardware family: SimplIQ counts from the
                        // signal index directly, while the other drives offset it from 1002.
                        if (isSimpliq)
                        {
                            GetTriggerMaskSimpliq(out shMask, out shPol, setup);
                        }
                        else
                        {
                            GetTriggerMaskNG(out shMask, out shPol, setup);
                        }
                        input = "RP[7]=" + shMask;
                        if (!Communication.SendCommandAnalizeError(input, out output, out error, 500))
                        {
                            return 0;
                        }
                        input = "RP[6]=" + shPol;
                        if (!Communication.SendCommandAnalizeError(input, out output, out error, 500))
                        {
                            return 0;
                        }

                        break;
                    case TriggerSetupType.Analog:

                        // Titan takes the trigger signal index in RP[1]; other drives take it in
                        // RV[16].
                        if (isTitan)
                        {
                            input = "RP[1]=" + setup.TriggerSetup.TriggerSignal.SignalIndex;
                        }
                        else
                        {
                            input = "RV[16]=" + setup.TriggerSetup.TriggerSignal.SignalIndex;
                        }
                        if (!Communication.SendCommandAnalizeError(input, out output, out error, 500))
                        {
                            return 0;
                        }

                        // On non-SimplIQ drives, levels for internal-variable trigger signals are
                        // written here as FT values rather than later through SendRp4Or5.
                        if (!isSimpliq)
                        {
                            if (!AnalogNG(setup))
                                return 0;
                        }

                        // The slope's numeric enum value is what RP[3] receives for analog
                        // triggers.
                        input = "RP[3]=" + (int) setup.TriggerSetup.SlopeType;
                        if (!Communication.SendCommandAnalizeError(input, out output, out error, 500))
                        {
                            return 0;
                        }

                        // On non-Titan drives RP[1] is set to the fixed value 32768; on Titan
                        // RP[1] already holds the trigger signal index and is left as is.
                        if (!isTitan)
                        {
                            input = "RP[1]=" + 32768;
                            if (!Communication.SendCommandAnalizeError(input, out output, out error, 500))
                            {
                                return 0;
                            }
                        }

                        break;
                    case TriggerSetupType.Combination:
                        if (isTitan)
                        {
                            input = "RP[1]=" + setup.TriggerSetup.TriggerSignal.SignalIndex;
                        }
                        else
                        {
                            input = "RV[16]=" + setup.TriggerSetup.TriggerSignal.SignalIndex;
                        }
                        if (!Communication.SendCommandAnalizeError(input, out output, out error, 500))
                        {
                            return 0;
                        }

                        input = "RP[3]=" + type;
                        if (!Communication.SendCommandAnalizeError(input, out output, out error, 500))
                        {
                            return 0;
                        }

                        return 2;
                }
                // Only Begin, Digital and Analog reach this point; the trigger delay goes to
                // RP[2].
                input = "RP[2]=" + setup.TriggerSetup.Delay;
                if (!Communication.SendCommandAnalizeError(input, out output, out error, 500))
                {
                    return 0;
                }

                // Positive slope sends High as RP[4], negative sends Low as RP[4], and window
                // sends Low as RP[5] and then High as RP[4]. These sends go through SendCommand
                // and do not affect the returned code.
                if (setup.TriggerSetup.SetupType == TriggerSetupType.Analog)
                {
                    if (isSimpliq || setup.TriggerSetup.TriggerSignal.SignalType != SignalType.InternalVariable)
                    {
                        if (setup.TriggerSetup.SlopeType == TriggerSlope.Positive)
                        {
                            SendRp4Or5(setup, "4", setup.TriggerSetup.High);
                        }
                        if (setup.TriggerSetup.SlopeType == TriggerSlope.Negative)
                        {
                            SendRp4Or5(setup, "4", setup.TriggerSetup.Low);
                        }
                        if (setup.TriggerSetup.SlopeType == TriggerSlope.Window)
                        {
                            SendRp4Or5(setup, "5", setup.TriggerSetup.Low);
                            SendRp4Or5(setup, "4", setup.TriggerSetup.High);
                        }
                    }
                }
            }

            return 3;
        }

        /// <summary>
        /// The hex text is split into items of itemSize characters, and each is parsed as an
        /// unsigned 64-bit value into un.ulData. The sample is then read back through the member
        /// picked by varType and itemSize (sData, lData, dData or fData) and written at _GPoint,
        /// stopping once vx is full. Combinations with no matching case add no sample and leave
        /// _GPoint unchanged.
        /// </summary>
        private void FormDataArray(string input, BH_HEAD bh, ref double[] vx)
        {
            UnD un;
            un = new UnD();
            var isSimpliq = this.Communication.ProductInfo.HardwareType == DriveHardwareType.SimplIQ;
            for (int j = input.Length, i = 0; i < j; i += bh.itemSize)
            {
                var temp = input.Substring(i, bh.itemSize);
                un.ulData = ParseHexUint64(temp);
                if (vx.Length <= _GPoint) return;
                switch (bh.varType)
                {
                    case 0:
                    case 2:

                        switch (bh.itemSize)
                        {
                            case 4:
                                vx[this._GPoint++] = un.sData * bh.fFactor;
                                break;
                            case 8:
                                // Eight hex characters carry a 32-bit value, so values of 2^31 and
                                // above are shifted down by 2^32: 4294967295 becomes -1 before
                                // scaling.
                                if (un.lData >= 2147483648)
                                {
                                    un.lData = un.lData - 4294967296;
                                }
                                vx[this._GPoint++] = un.lData * bh.fFactor;
                                break;
                            case 16:
                                // On SimplIQ a 16-character item is consumed without writing a
                                // sample, so _GPoint does not advance for it.
                                if (isSimpliq) { }
                                else
                                {
                                    vx[this._GPoint++] = un.dData * bh.fFactor;
                                }
                                break;
                        }
                        break;
                    case 1:

                        switch (bh.itemSize)
                        {
                            case 4:
                                vx[this._GPoint++] = un.sData * bh.fFactor;
                                break;
                            case 8:
                                // On SimplIQ the item text is parsed again as Int64 and
                                // sign-extended from 32 bits the same way as above, rather than
                                // being read as a float.
                                if (isSimpliq)
                                {
                                    var lVal = ParseHexInt64(temp);
                                    if (lVal >= 2147483648)
                                    {
                                        lVal -= 4294967296;
                                    }
                                    vx[this._GPoint++] = lVal * bh.fFactor;
                                }
                                else
                                {
                                    vx[this._GPoint++] = un.fData * bh.fFactor;
                                }
                                break;
                        }
                        break;
                    case 3:
                        // varType 3 writes fData as is, without multiplying by fFactor.
                        vx[this._GPoint++] = un.fData;
                        break;
                }
            }
        }

        /// <summary>
        /// The level is formatted with the invariant culture so the decimal separator is always
        /// '.', e.g. 2.5 and num "4" give "RP[4]=2.5". Nothing is sent for analog internal
        /// variables on non-SimplIQ drives, which got FT values from AnalogNG instead.
        /// </summary>
        private void SendRp4Or5(RecordingSetup setup, string num, double fLevel)
        {
            var isSimpliq = this.Communication.ProductInfo.HardwareType == DriveHardwareType.SimplIQ;
            if (!isSimpliq && setup.TriggerSetup.SetupType == TriggerSetupType.Analog && setup.TriggerSetup.TriggerSignal.SignalType == SignalType.InternalVariable)
            {
                return;
            }
            string output;
            var command = "RP[" + num + "]=" + fLevel.ToString(CultureInfo.InvariantCulture);
            Communication.SendCommand(command, out output, 500);
        }

        /// <summary>
        /// Reads signal bit i in windows of up to 100 samples: RP[8] and RP[9] set the first and
        /// last index, then BH with the signal's bit is resent until GetRecHeadBuffer accepts the
        /// reply. With a length of 250 the windows are 0-99, 100-199 and 200-249, after which len
        /// becomes 0 and the method returns. Titan drives use the binary variant instead.
        /// </summary>
        private void UploadRecordingData(int i, ref double[] vx, int recordingLength, int signalsNum)
        {
            if (this.Communication.ProductInfo.HardwareType == DriveHardwareType.Titan)
            {
                UploadRecordingDataOnTitan(i, ref vx, recordingLength, signalsNum);
                return;
            }
            string tempInputStr;
            IDriveErrorObject error;
            var len = 100;
            int start;
            int p = start = 0;
            while (p < recordingLength)
            {
                p += len;

                var input = "RP[8]=" + start;
                SendRecorderCommand(input, out tempInputStr, out error);

                input = "RP[9]=" + (p - 1);
                SendRecorderCommand(input, out tempInputStr, out error);

                var rcValue = 1 << i;
                input = "BH=" + rcValue;

                int perc;
                bool result;
                do
                {
                    if (this._isStop) return;
                    SendRecorderCommand(input, out tempInputStr, out error);

                    // Each signal gets an equal share of 100, and the window end fills that share.
                    // With 4 signals, signal 1 at p=50 of 100 gives 25 + 25*50/100 = 37 in integer
                    // arithmetic, capped at 100.
                    perc = i * (100 / signalsNum) + (100 / signalsNum) * (p * 100 / recordingLength) / 100;
                    if (_AcceptResultEvent != null)
                        _AcceptResultEvent(perc < 100 ? perc : 100, null);

                    // A rejected reply repeats the BH request for the same window; _isStop is
                    // checked on each pass.
                    result = GetRecHeadBuffer(tempInputStr, ref vx);


                } while (!result);

                len = recordingLength - p > len ? len : Math.Abs(recordingLength - p);

                if (len == 0)
                {
                    return;
                }
                start = p;
            }
        }

        /// <summary>
        /// Reads the whole signal with one request after setting RP[8] and RP[9] to 0, with no
        /// windowing and no retry. Titan uses binary BH[2], other drives text BH. Progress is
        /// reported once per signal as (i+1)*(100/signalsNum), so three signals report 33, 66 and
        /// 99.
        /// </summary>
        private void UploadRecordingDataOnCAN(int i, ref double[] vx, int recordingLength, int signalsNum)
        {
            var isTitan = this.Communication.ProductInfo.HardwareType == DriveHardwareType.Titan;
            string tempInputStr;
            IDriveErrorObject error;
            SendRecorderCommand("RP[8]=" + 0, out tempInputStr, out error);
            SendRecorderCommand("RP[9]=" + 0, out tempInputStr, out error);

            var rcValue = 1 << i;
            if (this._isStop) return;
            if (isTitan)
            {
                var data = GetBinaryData("BH[2]=" + rcValue, 12);
                var headers = GetTitanHeaders(data);
                var perc = (i + 1) * (100 / signalsNum);
                if (_AcceptResultEvent != null)
                    _AcceptResultEvent(perc < 100 ? perc : 100, null);
                GetRecHeadBufferOnTitan(data, headers, ref vx);
            }
            else
            {
                var input = "BH=" + rcValue;
                SendRecorderCommand(input, out tempInputStr, out error);


                var perc = (i + 1) * (100 / signalsNum);
                if (_AcceptResultEvent != null)
                    _AcceptResultEvent(perc < 100 ? perc : 100, null);

                GetRecHeadBuffer(tempInputStr, ref vx);
            }
        }

        private void GetTriggerMaskNG(out int shMask, out int shPol, RecordingSetup setup)
        {
            shMask = 1;
            shPol = 0;
            // Subtraction binds tighter than the shift, so the bit is SignalIndex - 1002 + 16:
            // index 1002 gives 1 << 16 = 65536. Polarity gets the same bit only for a positive
            // slope and is 0 otherwise.
            shMask = shMask << setup.TriggerSetup.TriggerSignal.SignalIndex - 1002 + 16;
            if (setup.TriggerSetup.SlopeType == TriggerSlope.Positive)
            {
                shPol = 1 << setup.TriggerSetup.TriggerSignal.SignalIndex - 1002 + 16;
            }
        }

        /// <summary>
        /// Only internal-variable trigger signals are handled. Positive slope writes High to FT[1],
        /// negative writes Low to FT[1], and window writes High to FT[1] and Low to FT[2]. The
        /// first failed write returns false, and any other signal type returns true with nothing
        /// sent.
        /// </summary>
        private bool AnalogNG(RecordingSetup setup)
        {
            if (setup.TriggerSetup.TriggerSignal.SignalType == SignalType.InternalVariable)
            {
                string input, output;
                IDriveErrorObject error;
                if (setup.TriggerSetup.SlopeType == TriggerSlope.Positive)
                {
                    input = "FT[1]=" + setup.TriggerSetup.High.ToString(CultureInfo.InvariantCulture);
                    if (!Communication.SendCommandAnalizeError(input, out output, out error, 1000))
                    {
                        return false;
                    }
                }
                if (setup.TriggerSetup.SlopeType == TriggerSlope.Negative)
                {
                    input = "FT[1]=" + setup.TriggerSetup.Low.ToString(CultureInfo.InvariantCulture);
                    if (!Communication.SendCommandAnalizeError(input, out output, out error, 1000))
                    {
                        return false;
                    }
                }
                if (setup.TriggerSetup.SlopeType == TriggerSlope.Window)
                {
                    input = "FT[1]=" + setup.TriggerSetup.High.ToString(CultureInfo.InvariantCulture);
                    if (!Communication.SendCommandAnalizeError(input, out output, out error, 1000))
                    {
                        return false;
                    }
                    input = "FT[2]=" + setup.TriggerSetup.Low.ToString(CultureInfo.InvariantCulture);
                    if (!Communication.SendCommandAnalizeError(input, out output, out error, 1000))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private void GetTriggerMaskSimpliq(out int shMask, out int shPol, RecordingSetup setup)
        {
            shMask = 1;
            shPol = 0;

            // Each pass overwrites the mask, so the result is 1 << (SignalIndex - 1): index 3
            // gives mask 4, and polarity 4 for a positive slope. An index of 0 or below keeps mask
            // 1 and polarity 0.
            for (var i = 0; i < setup.TriggerSetup.TriggerSignal.SignalIndex; i++)
            {
                shMask = 1 << i;
                if (setup.TriggerSetup.SlopeType == TriggerSlope.Positive)
                {
                    shPol = 1 << i;
                }
            }
        }

        /// <summary>
        /// Same windowing as the text path but with up to 500 samples per window and binary BH[2]
        /// replies. The next start advances by the dataLength the drive actually returned, not by
        /// len. With a length of 1200 and full replies the windows are 0-499, 500-999 and
        /// 1000-1199.
        /// </summary>
        private void UploadRecordingDataOnTitan(int i, ref double[] vx, int recordingLength, int signalsNum)
        {
            string tempInputStr;
            IDriveErrorObject error;
            var len = 500;
            int start;
            int p = start = 0;
            while (p < recordingLength)
            {
                p = start + len;

                var input = "RP[8]=" + start;
                SendRecorderCommand(input, out tempInputStr, out error);

                input = "RP[9]=" + (p - 1);
                SendRecorderCommand(input, out tempInputStr, out error);

                var rcValue = 1 << i;
                input = "BH[2]=" + rcValue;

                int perc;
                bool result;
                BH_HEAD headers;
                do
                {
                    if (this._isStop) return;
                    var data = GetBinaryData(input, 12);
                    headers = GetTitanHeaders(data);
                    perc = i * (100 / signalsNum) + (100 / signalsNum) * (p * 100 / recordingLength) / 100;
                    if (_AcceptResultEvent != null)
                        _AcceptResultEvent(perc < 100 ? perc : 100, null);

                    result = GetRecHeadBufferOnTitan(data, headers, ref vx);


                } while (!result);

                len = recordingLength - p > len ? len : Math.Abs(recordingLength - p);

                if (len == 0)
                {
                    return;
                }
                start += headers.dataLength;
            }
        }

        private byte[] GetBinaryData(string command, uint sizeHeadersToRead)
        {
            byte[] data;

            // The reply begins with the echoed command and one more byte, which are skipped. For
            // "BH[2]=1" that is 8 bytes, so ReadBinaryBH is given 8 + 12 + 1 = 21.
            var totalSizeHeadersToRead = (uint)command.Length + 1;

            var result = Communication.ReadBinaryBH(command, totalSizeHeadersToRead + sizeHeadersToRead +
                1, 8000, out data);
            if (!result)
            {
                throw new RecorderAPIException(command, "Communication Failure");
            }

            // The 12-byte header after the echo gives the payload size, so the returned array is
            // the header plus exactly dataLength*itemSize bytes, e.g. 12 + 500*4 bytes.
            var headers = GetTitanHeaders(data.Skip((int)totalSizeHeadersToRead).ToArray());

            var len = (headers.dataLength * headers.itemSize) + (int)sizeHeadersToRead;

            return data.Skip((int)totalSizeHeadersToRead).Take(len).ToArray();
        }

        /// <summary>
        /// False means the data is shorter than the 12-byte header or the bytes after it don't
        /// match dataLength*itemSize, and UploadRecordingDataOnTitan then resends the request.
        /// </summary>
        private bool GetRecHeadBufferOnTitan(byte[] data, BH_HEAD bh, ref double[] vx)
        {
            if (data.Length < 12)
            {
                return false;
            }
            var payload = new byte[data.Length - 12];
            var c = 12;
            var m = 0;
            while (c < data.Length)
            {
                payload[m] = data[c];
                c++;
                m++;
            }

            if (payload.Length != bh.dataLength * bh.itemSize)
            {
                return false;
            }

            FormDataArrayOnTitan(payload, bh, ref vx);

            return true;
        } 

        /// <summary>
        /// Binary header layout: byte 0 varType, byte 1 itemSize, bytes 2-5 dataLength as Int32,
        /// bytes 6-7 timeMultiplier as Int16 and bytes 8-11 the float factor, all read in host byte
        /// order. Fewer than 12 bytes causes an index exception.
        /// </summary>
        private BH_HEAD GetTitanHeaders(byte[] data)
        {
            BH_HEAD headers;
            headers.varType = data[0];
            headers.itemSize = data[1];
            var dtempArr = new byte[4];
            int c = 2, m = 0;
            while (c < 6)
            {
                dtempArr[m] = data[c];
                c++;
                m++;
            }
            headers.dataLength = BitConverter.ToInt32(dtempArr, 0);
            
            dtempArr = new byte[2];
            c = 6;
            m = 0;
            while (c < 8)
            {
                dtempArr[m] = data[c];
                c++;
                m++;
            }
            headers.timeMultiplier = BitConverter.ToInt16(dtempArr, 0);

            dtempArr = new byte[4];
            c = 8; m = 0;
            while (c < 12)
            {
                dtempArr[m] = data[c];
                c++;
                m++;
            }
            headers.fFactor = BitConverter.ToSingle(dtempArr, 0);
            return headers;
        }

        /// <summary>
        /// Here itemSize counts bytes. varType 0 reads signed integers of 1, 2, 4 or 8 bytes, and
        /// varType 1 reads a 4-byte float or an 8-byte double; each is multiplied by fFactor and
        /// written at _GPoint until vx is full. Item size 3 and unmatched types add nothing and
        /// leave _GPoint unchanged.
        /// </summary>
        private void FormDataArrayOnTitan(byte[] data, BH_HEAD bh, ref double[] vx)
        {
            UnD un;
            un = new UnD();
            
            for (int j = data.Length, i = 0; i < j; i += bh.itemSize)
            {
                var arr = new byte[bh.itemSize];

                var c = i;
                for (var s = 0; s < bh.itemSize; s++)
                {
                    arr[s] = data[c];
                    c++;
                }
                if (vx.Length <= _GPoint) return;
                switch (bh.varType)
                {
                    case 0:
                        switch (bh.itemSize)
                        {
                            case 3:
                                break;
                            case 1:
                                vx[this._GPoint++] = ((sbyte)arr[0]) * bh.fFactor;
                                break;
                            case 2:
                                un.lData = BitConverter.ToInt16(arr, 0);
                                vx[this._GPoint++] = un.sData * bh.fFactor;
                                break;
                            case 4:
                                un.lData = BitConverter.ToInt32(arr, 0);
                                if (un.lData >= 2147483648)
                                {
                                    un.lData = un.lData - 4294967296;
                                }
                                vx[this._GPoint++] = un.lData * bh.fFactor;
                                break;
                            case 8:
                                un.lData = BitConverter.ToInt64(arr, 0);
                                vx[this._GPoint++] = un.lData * bh.fFactor;
                                break;
                        }
                        break;
                    case 1:
                        switch (bh.itemSize)
                        {
                            case 4:
                                un.fData = BitConverter.ToSingle(arr, 0);
                                vx[this._GPoint++] = un.fData * bh.fFactor;
                                break;
                            case 8:
                                un.dData = BitConverter.ToDouble(arr, 0);
                                vx[this._GPoint++] = un.dData * bh.fFactor;
                                break;
                        }
                        break;
                }
            }
        }

        

 

        /// <summary>
        /// The four hex parsers share one pattern: normalize the text through
        /// DriveCommunication.NormalizeHexString, then parse as hex with the invariant culture.
        /// Parse throws FormatException on non-hex text, and GetHeaders and FormDataArray do not
        /// catch it.
        /// </summary>
        private ulong ParseHexUint64(string str)
        {
            str = DriveCommunication.NormalizeHexString(str);
            return ulong.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        private int ParseHexInt32(string str)
        {
            str = DriveCommunication.NormalizeHexString(str);
            return Int32.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        private Int16 ParseHexInt16(string str)
        {
            str = DriveCommunication.NormalizeHexString(str);
            return Int16.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        private Int64 ParseHexInt64(string str)
        {
            str = DriveCommunication.NormalizeHexString(str);
            return Int64.Parse(str, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Puts a's bytes in the low four and b's in the high four of an 8-byte buffer and reads
        /// the result as a double in host byte order.
        /// </summary>
        private double Int32ToDouble(int a, int b)
        {
            var aa = BitConverter.GetBytes(a);
            var bb = BitConverter.GetBytes(b);

            var cc = new byte[8];
            aa.CopyTo(cc, 0);
            bb.CopyTo(cc, 4);

            return BitConverter.ToDouble(cc, 0);
        }

        #endregion

        #endregion
    }
}
