using System;

namespace SelriLio
{
    //TAPDU LAYER //
    internal class TAPDU
    {
        // STRUCTURE OF THE TAPDU
        //
        // Frame structure  ( TAPDU = ISO/IEC 7816-3 T=1)
        // NAD | PCB | LEN | INFO ... | LRC
        // 1   | 1   | 1   | 0..254   | 1

        // NAD         => NODE ADDRESS
        // PCB         => PROTOCOL CONTROL BYTE
        // LEN         => LENGHT OF INFORMATION FIELD
        // INFORMATION => OUR PAYLOAD
        // LRC         => LOGICAL REDUNDANCY CHECK



        // LENGTH OF THE MINIMAL HEADER => Node Address (1) + Protocol Control Byte (1) + Length (1) = 3
        const int PROLOGUE_LEN = 3;
        /// <summary>
        /// Initial IFS. An S IFS request from the card replaces it in ifs, and chunk sizes and
        /// pointer steps use ifs, not this constant.
        /// </summary>
        const int INFORMATION_MAX_LEN = 92;

        const int LRC_LEN = 1;  // Logical Redundancy Check
        const int CRC_LEN = 2;  // Cyclic Redundancy Check
        const int EPILOGUE_MAX_LEN = 2; // Max possible value of LRC field is 2

        // MAXIMUM LENGTH OF THE FRAME => Header (3) + Information (92) + Epilogue (2)
        private const int TAPDU_MAX_LEN = PROLOGUE_LEN + INFORMATION_MAX_LEN + EPILOGUE_MAX_LEN;

        // for the LENGTH of the Header, (PROLOGUE_LEN = NAD + PCB + LEN)
        private const int NAD = 0;
        private const int PCB = 1;
        private const int LEN = 2;
        private const int INF = 3;

        /// <summary>
        /// The top two PCB bits give the block type: bit 7 clear is I, 10 is R, 11 is S.
        /// </summary>
        private const byte BLOCK_TYPE_MASK = 0b11000000;
        private const byte I_BLOCK_BASE = 0b00000000;
        private const byte R_BLOCK_BASE = 0b10000000;
        private const byte S_BLOCK_BASE = 0b11000000;


        // for the first byte (NAD) of the Header => Node Address
        // 3 bits for Source Node Address and 3 bits for Destination Node Address
        private const int DAD_POS = 4;
        private const byte DAD_MASK = 0b1110000;
        private const int SAD_POS = 0;
        private const byte SAD_MASK = 0b0000111;

        // for the second byte (PCB) of the Header => Protocol Control byte
        private const int NR_POS = 4;
        /// <summary>
        /// In R blocks bit 4 carries N(R), the sequence number expected next, and bits 0-1 the
        /// error code.
        /// </summary>
        private const byte NR_MASK = 0b00010000;
        private const int ERROR_POS = 0;
        private const byte ERROR_MASK = 0b00000011;

        private const int REQRES_POS = 5;
        private const byte REQRES_MASK = 0b00100000;
        private const int CONTROL_POS = 0;
        private const byte CONTROL_MASK = 0b00000011;

        private const int NS_POS = 6;
        private const byte NS_MASK = 0b01000000;
        private const int MORE_POS = 5;
        private const byte MORE_MASK = 0b00100000;

        /// <summary>
        /// SET_BITFIELD shifts before masking, so bits wider than the field are cut off;
        /// GET_BITFIELD returns the field shifted down to bit 0.
        /// </summary>
        private static byte GET_BITFIELD(byte x, byte mask, byte pos) { return (byte)((x & mask) >> pos); }
        private static byte SET_BITFIELD(byte data, byte mask, byte pos) { return (byte)((data << pos) & mask); }

        private static byte GET_SAD(byte x) { return GET_BITFIELD(x, SAD_MASK, SAD_POS); }
        private static byte SET_SAD(byte x) { return SET_BITFIELD(x, SAD_MASK, SAD_POS); }

        private static byte GET_DAD(byte x) { return GET_BITFIELD(x, DAD_MASK, DAD_POS); }
        private static byte SET_DAD(byte x) { return SET_BITFIELD(x, DAD_MASK, DAD_POS); }

        private static byte GET_NR(byte x) { return GET_BITFIELD(x, NR_MASK, NR_POS); }
        private static byte SET_NR(byte x) { return SET_BITFIELD(x, NR_MASK, NR_POS); }

        private static byte GET_ERROR(byte x) { return GET_BITFIELD(x, ERROR_MASK, ERROR_POS); }
        private static byte SET_ERROR(byte x) { return SET_BITFIELD(x, ERROR_MASK, ERROR_POS); }

        private static byte GET_REQRES(byte x) { return GET_BITFIELD(x, REQRES_MASK, REQRES_POS); }
        private static byte SET_REQRES(byte x) { return SET_BITFIELD(x, REQRES_MASK, REQRES_POS); }

        private static byte GET_CONTROL(byte x) { return GET_BITFIELD(x, CONTROL_MASK, CONTROL_POS); }
        private static byte SET_CONTROL(byte x) { return SET_BITFIELD(x, CONTROL_MASK, CONTROL_POS); }

        private static byte GET_NS(byte x)     { return GET_BITFIELD(x, NS_MASK, NS_POS); }
        private static byte SET_NS(byte x)     { return SET_BITFIELD(x, NS_MASK, NS_POS); }

        private static byte GET_MORE(byte x)   { return GET_BITFIELD(x, MORE_MASK, MORE_POS); }
        private static byte SET_MORE(byte x)   { return SET_BITFIELD(x, MORE_MASK, MORE_POS); }

        private static byte GetNAD(byte[] tapdu) { return tapdu[NAD]; }         // NAD: Node Address
        private static byte GetPCB(byte[] tapdu) { return tapdu[PCB]; }         // PCB: Protocol Control Byte
        private static byte GetLen(byte[] tapdu) { return tapdu[LEN]; }         // LEN: Information Field Length
        private static byte GetINF(byte[] tapdu) { return tapdu[INF]; }         // INF: Information

        private static byte GetLRC(byte[] tapdu) { return tapdu[GetLen(tapdu) + PROLOGUE_LEN]; }

        //Type of block
        private enum tapdu_type_block_t
        {
            R_BLOCK,
            S_BLOCK,
            I_BLOCK,
            UNDEFINED_BLOCK,
        };

        //R Block error types
        private enum r_block_error_t : byte
        {
            NO_ERROR_ACK = 0b00000000,
            CRC_LRC_ERROR = 0b00000001,
            OTHER_ERROR = 0b00000010,
        }

        //S Block request types
        private enum s_control_t : byte
        {
            S_RESYNCH = 0b00000000,
            S_IFS = 0b00000001,
            S_ABORT = 0b00000010,
            S_WTX = 0b00000011,
        }

        //# S = 0 --> REQUEST
        //# S = 1 --> RESPONSE
        private enum s_reqres_t : byte
        {
            S_REQUEST,
            S_RESPONSE,
        }

        //Total length of the frame in the buffer
        private static ushort BufferLen(byte[] tapdu) { return (ushort)(tapdu[LEN] + PROLOGUE_LEN + LRC_LEN); }
        private tapdu_type_block_t GetType(byte[] tapdu)
        {
            if (GET_BITFIELD(tapdu[PCB], 0b10000000, 0b0) == 0) { return tapdu_type_block_t.I_BLOCK; }
            else if (GET_BITFIELD(tapdu[PCB], BLOCK_TYPE_MASK, 0b0) == R_BLOCK_BASE) { return tapdu_type_block_t.R_BLOCK; }
            else if (GET_BITFIELD(tapdu[PCB], BLOCK_TYPE_MASK, 0b0) == S_BLOCK_BASE) { return tapdu_type_block_t.S_BLOCK; }
            else { return tapdu_type_block_t.UNDEFINED_BLOCK; }
        }
        /// <summary>
        /// N(R) and the error code only mean something for R blocks.
        /// </summary>
        private static byte GetNR(byte[] tapdu) { return GET_NR(GetPCB(tapdu)); }
        private static byte GetError(byte[] tapdu) { return GET_ERROR(GetPCB(tapdu)); }

        //# --------------------CHECKSUM FUNCTIONS --------------------

        //Calculating the checksum
        private static byte CalcLRC(byte[] tapdu_out, ushort length)
        {

            // For exclusive gates the result is 1 only when the number of 1's is odd.
            // (I.E. For xor only one input can be 1. If more than one inputs are 1 then the result is 0.)
            // That's how XOR checksum is used in ISO/IEC 7816-3 T=1 protocol!

            // From ISO spec: Initially the LRC byte shall be initialized to 00h. ... 
            // The longitudinal redundancy of all successive bytes of the block shall be accumulated 
            // as the exclusive-or of the successive bytes Bi:LRCn+1=LRCn xor Bi.

            // byte: 8 bits or 1 byte => 0 - 255
            byte lrc = 0;
            // Covers bytes 0 to length-1, so callers pass prologue plus information length and
            // store the result at that same index.
            for (ushort i = 0; i < length; i++)
            {
                lrc = (byte)(lrc ^ tapdu_out[i]);
            }

            return lrc;
        }

        //# --------------------CHECKSUM FUNCTIONS --------------------

        //# --------------------TYPE OF BLOCK FUNCTIONS --------------------


        //Building the R block
        private byte[] R_block(byte[] tapdu_out, byte dad, byte sad, byte expected_sequence, r_block_error_t error)
        {
            // Node Address (Source Node Address and Destination Node Address)
            tapdu_out[NAD] = (byte)(SET_DAD(dad) | SET_SAD(sad));

            // Example: PCB = 0x90 => 1001 0000 => (N(R) = 1, no error)
            tapdu_out[PCB] = (byte)(R_BLOCK_BASE | SET_NR(expected_sequence) | SET_ERROR((byte)error));

            // Length
            tapdu_out[LEN] = 0;
            // With LEN 0 the LRC goes straight after the prologue, at index INF (3), making a
            // 4-byte frame.
            tapdu_out[INF] = CalcLRC(tapdu_out, PROLOGUE_LEN);

            return tapdu_out;
        }

        //Reading the S block request/response flag
        private static s_reqres_t GetReqRes(byte[] tapdu)
        {

            // Bit 5 set marks a response, clear a request.
            if (GET_REQRES(GetPCB(tapdu)) != 0)
            {
                return s_reqres_t.S_RESPONSE;
            }

            return s_reqres_t.S_REQUEST;
        }

        private static s_control_t GetControl(byte[] tapdu) { return (s_control_t)GET_CONTROL(GetPCB(tapdu)); }

        //Building the S block
        private byte[] S_block(byte[] tapdu_out, byte dad, byte sad, s_reqres_t reqres, s_control_t control, byte opt_data)
        {

            // Node Address (Source Node Address and Destination Node Address)
            tapdu_out[NAD] = (byte)(SET_DAD(dad) | SET_SAD(sad));

            tapdu_out[PCB] = (byte)(S_BLOCK_BASE | SET_REQRES((byte)reqres) | SET_CONTROL((byte)control));

            //Length and info

            tapdu_out[LEN] = 0;
            // Only IFS and WTX carry one information byte; RESYNCH and ABORT have LEN 0 and ignore
            // opt_data.
            if (control == s_control_t.S_IFS || control == s_control_t.S_WTX)
            {
                tapdu_out[LEN] = 1;
                tapdu_out[INF] = opt_data;
            }

            // The LRC index equals the count of bytes it covers: 3 without data, 4 with one byte.
            ushort total_len = (ushort)(PROLOGUE_LEN + tapdu_out[LEN]);

            //LRC
            tapdu_out[total_len] = CalcLRC(tapdu_out, total_len);

            return tapdu_out;
        }

        // NS => SEQUENCE NUMBER
        private static byte GetNS(byte[] tapdu) { return GET_NS(GetPCB(tapdu)); }

        private static byte GetMore(byte[] tapdu) { return GET_MORE(GetPCB(tapdu)); }

        //# --------------------TYPE OF BLOCK FUNCTIONS --------------------




        //# --------------------TAPDU STATE MACHINE --------------------

        public delegate byte[] transmit_tapdu_delegate(byte[] tapdu);

        /// <summary>
        /// Each state names the next block to send; every process function sets the following state
        /// from the reply.
        /// </summary>
        private enum tapdu_send_state_t
        {
            START,
            SEND_I,
            SEND_R_ERROR,
            SEND_R_ACK,
            SEND_S_WTX,
            SEND_S_IFS,
            SEND_S_ABORT,
            SEND_S_RESYNCH,
            STOP,
        }

        // we receive a APDU from the upper layer and encapsulate it into a TAPDU
        //

        //# --------------------TAPDU STATE MACHINE --------------------

        //TAPDU fields
        private int remaining_bytes;
        private int apdu_p;
        private int apdu_length;
        byte[] tx_buff;
        byte[] rx_buff;
        byte[] rx_response;
        int response_length;
        byte tx_sequence;
        byte rx_sequence;
        byte ifs;
        byte wtx;
        tapdu_send_state_t state;
        bool is_start_tx;

        transmit_tapdu_delegate transmit_cb;

        /// <summary>
        /// Buffers are allocated once and reused by every Send; rx_response caps one assembled
        /// answer at 2048 bytes.
        /// </summary>
        public TAPDU(transmit_tapdu_delegate transmit)
        {

            tx_sequence = 0;
            response_length = 0;

            rx_sequence = 0;

            // Max information field's length: 92. The standard is 5 to 254 bytes.
            ifs = INFORMATION_MAX_LEN;
            wtx = 0;
            

            //Response from reader
            rx_response = new byte[2 * 1024]; // 2048
            tx_buff = new byte[256];
            rx_buff = new byte[256];


            // Initialize state machine
            state = tapdu_send_state_t.START;
            remaining_bytes = 0;
            apdu_p = 0;
            is_start_tx = true;


            //Send Function
            transmit_cb = transmit;
        }

        //Transfers the TX buffer and stores the reader response
        private bool tapdu_transfer()
        {

            Logger.Log("Transfering: " + TypeExtensions.ByteArrayToString(tx_buff));
            int buff_len = BufferLen(tx_buff);
            Logger.Log("Length: " + buff_len.ToString());

            // tx_buff is 256 bytes and keeps old data past the frame, so only LEN + 4 bytes go to
            // the delegate. Example: LEN 92 sends 96 bytes.
            byte[] tx_buffer_trunc = new byte[buff_len];
            Array.Copy(tx_buff, tx_buffer_trunc, buff_len);

            Logger.Log("TX Buffer: " + TypeExtensions.ByteArrayToString(tx_buffer_trunc));

            // Call to the transmit delegate
            rx_buff = transmit_cb(tx_buffer_trunc);

            Logger.Log("RX Buffer: " + TypeExtensions.ByteArrayToString(rx_buff));
            // A frame shorter than its prologue and LRC, or not as long as its LEN says, is refused
            // like a bad LRC.
            bool lrc_ok = rx_buff.Length >= PROLOGUE_LEN + LRC_LEN && rx_buff.Length == BufferLen(rx_buff) && check_lrc(rx_buff, rx_buff.Length);

            Logger.Log("Check LRC: " + lrc_ok.ToString());

            return lrc_ok;
        }

        //# LRC = 00000000 =>  (LRC8 checksum)
        //# Initial Value = 00000000
        //# Exclusive-OR each incoming octet with previous value 
        private static bool check_lrc(byte[] tapdu, int length)
        {
            byte lrc = 0;

            for (int i = 0; i < length; i++) { lrc = (byte)(lrc ^ tapdu[i]); }

            // XOR over the whole frame including its LRC byte is zero when the checksum matches.
            return lrc == 0;
        }

        //# Copy the response to the rx_response byte array

        private void copy_response()
        {
            byte lenght = GetLen(rx_buff);
            Logger.Log("Copying response. Length: " + lenght.ToString());
            Logger.Log("Response Buffer: " + TypeExtensions.ByteArrayToString(rx_response));

            // The encapsulated response message is the 3th index onwards (3 - 255) (Max 255 - 4)

            Array.Copy(rx_buff, PROLOGUE_LEN, rx_response, response_length, lenght);
            response_length += lenght;


            Logger.Log("Copying response. Total Length: " + response_length.ToString());
            Logger.Log("Partial Rx Buffer: " + TypeExtensions.ByteArrayToString(rx_buff));
            Logger.Log("Updated Response Buffer: " + TypeExtensions.ByteArrayToString(rx_response));
        }

        //Increases the sequence number for I blocks
        private byte inc_sequence(byte sequence)
        {
            Logger.Log("Increase sequence: " + sequence.ToString());
            // Sequence numbers are one bit: 0 becomes 1, 1 becomes 0.
            byte increased_sequence = (byte)((sequence + 1) & 1);

            Logger.Log("Increased sequence: " + increased_sequence.ToString());

            return increased_sequence;
        }

        //# --------------------COMMON FUNCTIONS --------------------

        public void reset()
        {
            // Restores constructor state without reallocating buffers: IFS goes back to 92 and the
            // next Send starts in start mode again.
            tx_sequence = 0;
            response_length = 0;

            rx_sequence = 0;
            ifs = INFORMATION_MAX_LEN;
            wtx = 0;


            //#Reset state machine
            state = tapdu_send_state_t.START;
            remaining_bytes = 0;
            apdu_p = 0;
            is_start_tx = true;
        }

        //# --------------------TAPDU MAIN FUNCTIONS --------------------

        public byte[] Send(byte[] apdu)
        {
            Logger.Log("Encapsulating: " + TypeExtensions.ByteArrayToString(apdu));

            // Initial values
            remaining_bytes = apdu.Length;
            // Runs one APDU exchange to completion and returns the assembled answer, or null when
            // retries run out, no answer bytes arrive or the state is unknown. All progress lives
            // in fields, so calls must not overlap.
            apdu_length = apdu.Length;
            apdu_p = 0;
            response_length = 0;

            // Clear the response buffer
            Array.Clear(rx_response, 0, rx_response.Length);

            // Set initial value to the state machine
            state = tapdu_send_state_t.SEND_I;

            // Retries = 3
            int retries = 3;
            // Each step either succeeds and restores three retries or uses one up; three failures
            // in a row end the loop unless resynch takes over below.
            while ((tapdu_send_state_t.STOP != state) && retries > 0)
            {
                Logger.Log("TAPDU state: " + state);
                Logger.Log("IFS: " + ifs);

                bool processed = false;

                // when the response returned is not correct it will be retried up to 3 times.
                switch (state)
                {
                    case tapdu_send_state_t.SEND_I: processed = process_send_I_state(apdu); break;
                    case tapdu_send_state_t.SEND_R_ERROR: processed = process_send_R_state(r_block_error_t.OTHER_ERROR); break;
                    // From the first ACK or S response on, is_start_tx is cleared, so later
                    // failures lead to resynch instead of giving up.
                    case tapdu_send_state_t.SEND_R_ACK: is_start_tx = false; processed = process_send_R_state(r_block_error_t.NO_ERROR_ACK); break;
                    case tapdu_send_state_t.SEND_S_WTX: is_start_tx = false; processed = process_send_S_state(s_reqres_t.S_RESPONSE, s_control_t.S_WTX, wtx); break;
                    case tapdu_send_state_t.SEND_S_IFS: is_start_tx = false; processed = process_send_S_state(s_reqres_t.S_RESPONSE, s_control_t.S_IFS, ifs); break;
                    case tapdu_send_state_t.SEND_S_ABORT: is_start_tx = false; processed = process_send_S_state(s_reqres_t.S_RESPONSE, s_control_t.S_ABORT, 0); break;
                    case tapdu_send_state_t.SEND_S_RESYNCH: processed = process_send_S_state(s_reqres_t.S_REQUEST, s_control_t.S_RESYNCH, 0); break;
                    // START never occurs inside the loop; an unknown state returns null at once.
                    default: return null;
                }

                // If the the response is not processed, 
                if (!processed)
                {
                    Logger.Log("Error, retry");
                    retries--;
                }
                else
                {
                    Logger.Log("Restore retries");
                    retries = 3;
                }

                // While is_start_tx is set, or once resynch itself has failed three times, the
                // loop ends and Send returns null.
                if (!is_start_tx && retries == 0 && tapdu_send_state_t.SEND_S_RESYNCH != state)
                {
                    //#retry and send S Block RESYNCH Request
                    Logger.Log("Send RESYNCH");

                    state = tapdu_send_state_t.SEND_S_RESYNCH;
                    retries = 3;
                }
            }


            // A STOP reached with retries left still returns null when no answer bytes came.
            if (retries == 0)
            {
                Logger.Log("Max retries exceeded");
                return null;
            }
            else if (response_length == 0)
            {
                Logger.Log("Wrong length received");
                return null;
            }

            // Clearing is_start_tx here means later Sends resynch after repeated failure, until a
            // resynch response or reset sets it again.
            is_start_tx = false;

            // from rx_response prepare response 
            byte[] response = new byte[response_length];

            // The returned array is a fresh copy of exactly response_length bytes, so the caller
            // never shares rx_response.
            Array.Copy(rx_response, response, response_length);

            Logger.Log("Response received (rx_response): " + TypeExtensions.ByteArrayToString(rx_response));

            return response;
        }

        //# --------------------PRIVATE STATE MACHINE FUNCTIONS --------------------

        private bool process_send_S_state(s_reqres_t reqres, s_control_t control, byte data)
        {
            bool retry = false;
            // Defaulting to STOP means any reply not handled below ends the exchange.
            state = tapdu_send_state_t.STOP;

            Logger.Log("Process S state");
            Logger.Log("ReqRes: " + reqres + "\nControl: " + control + "\nData: " + data);

            if (!tapdu_send_S_block(reqres, control, data))
            {
                Logger.Log("Error. Control: " + control);

                // Resynch
                if (control == s_control_t.S_RESYNCH)
                {
                    // A failed resynch request is repeated as such; other S responses fall back to
                    // an R error block.
                    state = tapdu_send_state_t.SEND_S_RESYNCH;
                }
                else
                {
                    state = tapdu_send_state_t.SEND_R_ERROR;
                }

                return false;
            }

            // Checking the received type of block
            tapdu_type_block_t received_block_type = GetType(rx_buff);

            Logger.Log("Received block type: " + received_block_type);

            switch (received_block_type)
            {
                case tapdu_type_block_t.I_BLOCK: retry = received_I_block(); break;
                case tapdu_type_block_t.S_BLOCK: retry = received_S_block(); break;
                case tapdu_type_block_t.R_BLOCK:
                    {
                        // An R block answering an S block resets both sequence numbers and ends
                        // the exchange as a success.
                        tx_sequence = 0;
                        rx_sequence = 0;

                        state = tapdu_send_state_t.STOP;
                        retry = true;

                        break;
                    }

                default:
                    {
                        state = tapdu_send_state_t.STOP;
                        retry = false;

                        break;
                    }
            }

            return retry;
        }

        // Sending the S Block
        private bool tapdu_send_S_block(s_reqres_t reqres, s_control_t control, byte data)
        {
            // Both node addresses are always 0.
            tx_buff = S_block(tx_buff, 0, 0, reqres, control, data);
            return tapdu_transfer();
        }

        private bool process_send_R_state(r_block_error_t error)
        {
            Logger.Log("Process R state");

            // Sends R Block and prepare to receive and I Block
            if (!tapdu_send_R_block(rx_sequence, error))
            {
                Logger.Log("Error");
                state = tapdu_send_state_t.SEND_R_ERROR;
                return false;
            }

            bool retry = false;
            state = tapdu_send_state_t.STOP;

            // Checking the type of block
            tapdu_type_block_t received_block_type = GetType(rx_buff);
            switch (received_block_type)
            {
                case tapdu_type_block_t.I_BLOCK:

                    Logger.Log("Received I Block");
                    retry = received_I_block();
                    break;

                case tapdu_type_block_t.R_BLOCK:

                    Logger.Log("Received R Block");
                    byte expected_sequence = inc_sequence(tx_sequence);

                    // If response block received has increased sequence number (confirmation)
                    if ((expected_sequence == GetNR(rx_buff)))
                    {
                        Logger.Log("Send next package");

                        tx_sequence = inc_sequence(tx_sequence);
                        // The pointer moves by a full ifs even for a shorter last chunk;
                        // remaining_bytes then reaches 0 and the pointer is no longer read.
                        apdu_p += ifs; // Pointer to the begging of the apdu block

                        Logger.Log("New APDU pointer: " + apdu_p.ToString());
                        if (remaining_bytes > ifs) { remaining_bytes -= ifs; }
                        else { remaining_bytes = 0; }

                        Logger.Log("Remaining bytes to transfer: " + remaining_bytes);
                    }

                    // Process the next chunk
                    if (remaining_bytes > 0)
                    {
                        Logger.Log("Resend package"); // Send the same tapdu package
                        state = tapdu_send_state_t.SEND_I;
                    }
                    else
                    {
                        // End (need confirmation) (watch out: If there is an error and all the information has been sent, 
                        // in the next interaction it will send a new information block because remaining bytes is 0, to recover from that error)
                        Logger.Log("End transfer");
                        // All chunks are acknowledged, so an R ACK asks the card for its answer.
                        state = tapdu_send_state_t.SEND_R_ACK;
                    }

                    retry = true;

                    break;

                case tapdu_type_block_t.S_BLOCK:
                    Logger.Log("Received S Block");
                    retry = received_S_block();
                    break;
            }

            return retry;
        }

        //# Send the R Block
        private bool tapdu_send_R_block(byte sequence, r_block_error_t error)
        {
            Logger.Log("Sending: " + TypeExtensions.ByteArrayToString(tx_buff));
            tx_buff = R_block(tx_buff, 0, 0, sequence, error);
            Logger.Log("R Block: " + TypeExtensions.ByteArrayToString(tx_buff));

            return tapdu_transfer();
        }

        /// <summary>
        /// Sends the next chunk from apdu_p. Example: a 200-byte APDU with ifs 92 goes out as 92
        /// (more), 92 (more) and 16 bytes.
        /// </summary>
        private bool process_send_I_state(byte[] apdu)
        {
            Logger.Log("Process I state");

            bool retry = false;
            state = tapdu_send_state_t.STOP;

            // When we call this functions (on StartTx) the remaining bytes will be the entire apdu
            // But in transfres, remaining bytes only determines package quantity (Header + IFS (until denied) + CRC)

            byte more = (byte)(remaining_bytes > ifs ? 1 : 0);    // If there is space for the next TAPDU package

            // Copies all remaining bytes; tapdu_send_I_block cuts them to ifs. The more bit, set
            // only when remaining_bytes exceeds ifs, tells the card a chunk follows.
            byte[] apdu_block = new byte[remaining_bytes];      // Keep IFS or remaining_bytes (if is lower than ifs).
            Array.Copy(apdu, apdu_p, apdu_block, 0, remaining_bytes);

            Logger.Log("APDU pointer: " + apdu_p);
            Logger.Log("APDU block: " + TypeExtensions.ByteArrayToString(apdu_block));

            if (!tapdu_send_I_block(tx_sequence, more, apdu_block, (ushort)remaining_bytes))
            {
                Logger.Log("Error");
                state = tapdu_send_state_t.SEND_R_ERROR;
                return false;
            }

            // I Block sent. Receives a response
            // Type of the block received
            tapdu_type_block_t received_block_type = GetType(rx_buff);
            switch (received_block_type)
            {
                // If I Block is received, 
                case tapdu_type_block_t.I_BLOCK:

                    Logger.Log("Received I block");
                    remaining_bytes = 0;
                    retry = received_I_block();
                    tx_sequence = inc_sequence(tx_sequence);    // Increases the sequence so the next one is new.
                    break;

                case tapdu_type_block_t.R_BLOCK:

                    Logger.Log("Received R block");

                    // Only an error-free R block expecting our next sequence counts as
                    // acknowledgment; otherwise remaining_bytes stays and the same chunk goes
                    // again.
                    if ((GetError(rx_buff) == 0) && (inc_sequence(tx_sequence) == GetNR(rx_buff)))
                    {
                        tx_sequence = inc_sequence(tx_sequence);
                        apdu_p += ifs;
                        if (remaining_bytes > ifs) { remaining_bytes -= ifs; }
                        else { remaining_bytes = 0; }

                        Logger.Log("New APDU pointer: " + apdu_p);
                        Logger.Log("Remaining bytes to receive: " + remaining_bytes);
                    }

                    // With the last block acknowledged, an R block asks for the card's answer
                    state = remaining_bytes > 0 ? tapdu_send_state_t.SEND_I : tapdu_send_state_t.SEND_R_ACK;
                    retry = true;

                    break;

                case tapdu_type_block_t.S_BLOCK:
                    Logger.Log("Received S block");
                    retry = received_S_block();
                    break;

                default:
                    state = tapdu_send_state_t.STOP;
                    retry = false;
                    break;
            }

            return retry;
        }

        //#Senda an I block
        private bool tapdu_send_I_block(byte sequence, byte more, in byte[] apdu, ushort length)
        {
            //Checking if the length is correct (IFS default and min value if available)
            if (length >= ifs) { length = ifs; }

            // Constructs the first index of the TAPDU header
            tx_buff[NAD] = (byte)(SET_DAD(0) | SET_SAD(0));

            // Constructs the second index of the TAPDU header
            // Includes the sequence number, more package indication and the type of block
            tx_buff[PCB] = (byte)(I_BLOCK_BASE | SET_NS(sequence) | SET_MORE(more));

            // Constructs the third field of the TAPDU header
            // Includes the length of the APDU
            tx_buff[LEN] = (byte)length;

            // Copy the data of the APDU inside the TAPDU
            Array.Copy(apdu, 0, tx_buff, INF, length);

            // Calculate the LRC and adjusts the value
            ushort total_length = (ushort)(PROLOGUE_LEN + tx_buff[LEN]);
            // LEN already holds the length cut to ifs, so the LRC lands right after the copied
            // chunk; e.g. 16 bytes put it at index 19.
            tx_buff[total_length] = CalcLRC(tx_buff, total_length);

            // Transfer the data
            return tapdu_transfer();
        }

        private bool received_I_block()
        {
            Logger.Log("Received I block");

            // The information field must be contained in the received frame and fit in rx_response
            if (rx_buff == null || rx_buff.Length < PROLOGUE_LEN ||
                GetLen(rx_buff) > rx_buff.Length - PROLOGUE_LEN ||
                GetLen(rx_buff) > rx_response.Length - response_length)
            {
                Logger.Log("Invalid I block length");
                state = tapdu_send_state_t.SEND_R_ERROR;
                return false;
            }

            // Copies the response to rx_response buffer
            copy_response();

            // Increases and update the rx sequence to confirm response
            rx_sequence = inc_sequence(GetNS(rx_buff));

            // rx_sequence now holds the card's N(S) plus one mod 2, the N(R) of our next R block.
            // With the more bit set another chained block follows, so an R ACK pulls it.
            if (GetMore(rx_buff) == 1)
            {
                Logger.Log("Receive more");

                // Acknowledge with an R Block to receive the next chained I Block
                state = tapdu_send_state_t.SEND_R_ACK;
            }
            else
            {
                Logger.Log("End reception");

                // Stop
                state = tapdu_send_state_t.STOP;
            }


            // Returns the a confirmation response
            return true;
        }

        /// <summary>
        /// Handles an S block from the card. Requests other than WTX, IFS and ABORT, and responses
        /// other than RESYNCH, return false and keep the state the caller set.
        /// </summary>
        private bool received_S_block()
        {
            Logger.Log("Received S block");

            bool retry = false;

            s_reqres_t reqres = GetReqRes(rx_buff);

            Logger.Log("ReqRes: " + reqres);

            // Request
            if (reqres == s_reqres_t.S_REQUEST)
            {
                switch (GetControl(rx_buff))
                {
                    case s_control_t.S_WTX:
                        {
                            state = tapdu_send_state_t.SEND_S_WTX;
                            // The card's WTX value is stored and echoed in the WTX response.
                            wtx = GetINF(rx_buff);

                            Logger.Log("Send WTX: " + wtx);

                            retry = true;
                            break;
                        }

                    case s_control_t.S_IFS:
                        {
                            state = tapdu_send_state_t.SEND_S_IFS;
                            ifs = GetINF(rx_buff);
                            retry = true;

                            Logger.Log("Send IFS: " + ifs);

                            break;
                        }

                    case s_control_t.S_ABORT:
                        {
                            //# Probably unnecessary code, but just in case ...
                            Logger.Log("Abort");
                            // Answer bytes gathered so far are dropped before the abort is
                            // confirmed.
                            Array.Clear(rx_response, 0, rx_response.Length);
                            response_length = 0;

                            state = tapdu_send_state_t.SEND_S_ABORT;
                            retry = true;

                            break;
                        }
                }
            }

            // Response
            else if (GetControl(rx_buff) == s_control_t.S_RESYNCH)
            {
                // A resynch response restarts the exchange: sequences and collected answer are
                // reset, and is_start_tx is set again, so repeated failures now end Send instead
                // of resynching.
                Logger.Log("Resynch");

                is_start_tx = true;
                tx_sequence = 0;
                rx_sequence = 0;
                response_length = 0;
                // The whole APDU is sent again from its first byte
                apdu_p = 0;
                remaining_bytes = apdu_length;

                state = tapdu_send_state_t.SEND_I;
                retry = true;
            }

            return retry;
        }
    }
}
