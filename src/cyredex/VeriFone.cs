/*
 * Drives a serial debit pinpad by framing short text commands, sending them with a trailing LRC
 * character and reading framed replies over one shared CIPSerialPort. Port settings and timing
 * come from either constructor arguments or XML attributes. Each exchange sends a packet, takes an
 * ACK, and for prompts collects the reply with getPacket before writing SACK back. getPin checks
 * the link, beeps, asks DEBIT? unless strict debit is set, then enterPin resets the pad and
 * requests the PIN. hostDone ends the session by sending Q2 and closing the port between two
 * configurable pauses.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Drawing.Design;


using System.Xml;
using System.Xml.Xsl;
using System.IO.Ports;

namespace cyredex
{
    // Debit pinpad driver.
    class VeriFone :Pinpad
    {
        private CIPSerialPort port;
        /// <summary>
        /// Timeout passed to every getThisChar call that waits for an ACK.
        /// </summary>
        private static int WAIT_FOR_CHAR = 1000;
        private XmlElement root;
        private String comPort;
        /// <summary>
        /// Sent to the pad as a three-digit prompt time, and also scales how long getPacket waits
        /// for the customer's answer.
        /// </summary>
        private int debitPromptSeconds = 20;
        /// <summary>
        /// getPacket waits pinEntrySeconds*1000 ms for the PIN reply: 40 gives 40000 ms, or 400
        /// polls of 100 ms.
        /// </summary>
        private int pinEntrySeconds = 40;
        private bool doBeep = true;
        /// <summary>
        /// Pauses taken by hostDone before sending Q2 and after closing the port.
        /// </summary>
        private int msBeforeClosePort = 100;
        private int msAfterClosePort = 100;

        public VeriFone( String comport
            ,int baudrate //1200
            ,Parity parity //Parity.Even
            ,int byteSize //7
            ,StopBits stopbits // StopBits.One
            )
        {
            try
            {
                port = new CIPSerialPort(comport,baudrate,parity,byteSize,stopbits);
            }
            catch(Exception e)
            {
                throw e;
            }
        }
        public VeriFone( XmlElement root)
        {
            this.root = root;
            this.comPort = root.GetAttribute("Port");
            // Line settings are fixed here at 1200 baud, even parity, 7 data bits and one stop
            // bit; only the port name comes from the XML.
            port = new CIPSerialPort(comPort, 1200, Parity.Even, 7, StopBits.One);
            // A missing or unparsable attribute falls back to the given default.
            debitPromptSeconds = CIPUtils.parseInt(root.GetAttribute("DebitPromptSeconds"),20);
            pinEntrySeconds = CIPUtils.parseInt(root.GetAttribute("PinEntrySeconds"),40);
            // This overwrites the field's true initializer with whatever isTrue makes of the
            // PinPadBeep attribute.
            doBeep = CIPUtils.isTrue(root.GetAttribute("PinPadBeep"));
            this.msBeforeClosePort = CIPUtils.parseInt(root.GetAttribute("msBeforeClosePort"),100);
            this.msAfterClosePort = CIPUtils.parseInt(root.GetAttribute("msAfterClosePort"),100);
        }

        public override String getName(){return "VeriFone";}

        public VeriFone( String comport)
        {
            try
            {
                port = new CIPSerialPort(comport,1200,Parity.Even,7,StopBits.One);

               
            }
            catch(Exception e)
            {
                throw e;
            }
        }//end ctor




        private void sendPacket( String packet
            , bool siso //frame with SI/SO instead of STX/ETX.
            , bool getAck)
        {
            // The boolean from getThisChar is not checked, so a missing ACK does not stop the
            // caller here.
            sendPacket(packet,siso);
            if(getAck)
            {
                port.getThisChar(DeviceHelper.ACK,WAIT_FOR_CHAR);
            }
        }

        private void sendPacket( String packet,bool siso)
        {
            try
            {
                port.clear();

                String s;
                // SI is ShiftIn. SO is Shift Out
                if (!siso)
                {
                    // Example: packet "72" becomes STX "72" ETX.
                    s = DeviceHelper.STX + packet + DeviceHelper.ETX;
                }
                else
                {
                    s = DeviceHelper.SI + packet + DeviceHelper.SO;
                }

                // here starts the debug
                String x = s + CIPSerialPort.lrcAsChar(s);
                if(x.Length>0)
                {
                    String sentString = "Sent[";
                    for(int ii=0;ii<x.Length;ii++)
                    {
                        char chary = x[ii];
                        sentString+=DeviceHelper.printedChar(chary);
                    }
                }
                    // end debug

                if(!port.IsOpen) port.Open();
                // The LRC is computed over the framed string, including STX/ETX or SI/SO, and
                // appended as one final character. The port is opened on demand above, so a send
                // after closePort reopens it.
                port.write(s + CIPSerialPort.lrcAsChar(s));
            }
            catch(Exception e)
            {
                throw e;
            }
        }


        public override bool displayMessage(String msg)
        {
            // Display command: "Z2", the C26 separator, then the message upper-cased.
            String p = "Z2" + DeviceHelper.C26 + msg.ToUpper();
            sendPacket(p,false);//was synch

            // The ACK result becomes this method's return value, so a false means the pad did not
            // acknowledge.
            return port.getThisChar(DeviceHelper.ACK,WAIT_FOR_CHAR);
		
        }
        public override bool testPinPad(String msg)
        {
            return this.displayMessage(msg);
        }
        public override bool testPinPadConnection()
        {
            try
            {
                // This command uses SI/SO framing; any exception while sending or reading counts
                // as no connection.
                sendPacket("11", true);//Query status/errors.
                return port.getThisChar(DeviceHelper.ACK,WAIT_FOR_CHAR);
            }
            catch(Exception ) 
            {
                return false;
            }
        }

        public override void initializePinPad()
        {
            this.resetPinPad();
        }


        /// <summary>
        /// Returns the text between the first STX and the first ETX, null when EOT arrives, or ""
        /// on timeout or when the port closes mid-wait.
        /// </summary>
        private String getPacket(int ms)
        {
            double msec = 0;
            String fromIngenico="";
            // Bytes already buffered are read first; if they hold a full reply, the polling loop
            // below is skipped.
            bool waiting = (this==null) || port.isEmpty();

            if(!waiting)
            {
                fromIngenico = port.fetchBuffer();
   
                // There was an EOT, retun null
                if(fromIngenico.IndexOf(DeviceHelper.EOT) >= 0)
                {
                    fromIngenico=null;
                    return null;
                }
                if(fromIngenico.IndexOf(DeviceHelper.ETX) == -1)
                {
                    waiting = true;
                }//end if(fromIngenico.indexOf(ETX)

            }//end if !waiting

            // msec counts 100 ms polls, not milliseconds: ms/100 uses integer division, so 22000
            // ms allows 220 polls.
            while(waiting
                && msec<ms/100
                )
            {
                try
                {
                    if(!port.IsOpen)
                    {
                        // A port closed while waiting ends the wait with an empty reply.
                        return "";
                    }
                    msec++;
                    Thread.Sleep(100);
                    if((this!=null)
                        && !port.isEmpty()
                        )
                    {
                        String s = port.fetchBuffer();
                        fromIngenico += s;
                        if(fromIngenico.IndexOf(DeviceHelper.EOT)>=0)
                        {
                            return null;
                        }
                        if(fromIngenico.IndexOf(DeviceHelper.ETX) >= 0)
                        {
                            waiting = false;
                        }
                    }

                }
                catch(Exception )
                {
                    //ignored.
                }
            }//end while(waiting...

            // Example: a buffer of STX "Z4115" ETX plus LRC yields "Z4115"; with no ETX after a
            // timeout, "" is returned.
            int start = fromIngenico.IndexOf(DeviceHelper.STX);
            int stop = fromIngenico.IndexOf(DeviceHelper.ETX);
            if(start == -1 || stop == -1)
                return "";

            return fromIngenico.Substring(start+1,stop-(start+1));

        }

        //////////////////////////////////////////////

        public override string getKey()
        {
            // get from Outside: "Z500000" <ETX> BCC for 0 seconds
            // Get DEBIT Options: "Z500003" <ETX> BCC for 3 seconds.

            // Wait for testBalance to be finished executing. If this event happens
            // too fast, testBalance hasn't quite reached the thread.sleep yet.
            try
            {
                Thread.Sleep(1200);
            }
            catch(Exception )
            {
                //ignored.
            }


            // send the packet, wait for an ACK.
            this.sendPacket("Z500" + DeviceHelper.padZeros(this.debitPromptSeconds,3),false, true);//was asybnc

            //wait a little longer than the prompt time in case of timer differences
            //between the POS and the pinpad.
            String pkt = this.getPacket(debitPromptSeconds*1100);

            // SACK is written whatever the reply was, including null or "".
            port.write(DeviceHelper.SACK); //sack
            return pkt;
        }

        protected override void beep()
        {
            if(this.doBeep)
            {
                // Sent only when PinPadBeep enabled beeping; the command waits for an ACK like the
                // others.
                this.sendPacket("Z50100105",false, true);//was asynch
            }
        }

        public override String getPin(String account,  bool strictDebit
            , bool isReturn
            , double amt)
        {
            // A failed status query returns null without prompting the customer.
            if(!this.testPinPadConnection())
            {
                return null;
            }

            this.beep();
            String s = null;
            // Strict debit skips the DEBIT? question and goes straight to PIN entry.
            if(strictDebit)
            {
                s = this.enterPin(account, isReturn, amt);
            }
            else if(this.isDebit())
            {
                s = this.enterPin(account, isReturn,amt);
            }
            else
            {
                // A non-debit answer clears the pad and getPin returns null.
                this.resetPinPad();
            }
            return s;
        }

        public override bool isDebit()
        {
            this.displayMessage("DEBIT?");//was async

            try
            {
                Thread.Sleep(500);
            }
            catch(Exception ) {}

            // Stops here if the port was closed after the message was shown.
            if(!this.port.IsOpen)return false;
            // With the default 20 seconds this sends "Z40020".
            this.sendPacket("Z40" + DeviceHelper.padZeros(this.debitPromptSeconds,3),false, true); //was asynch

            
            // Like getKey, this waits 1.1 times the prompt time, so the customer's answer is not lost.
            String s = this.getPacket(debitPromptSeconds*1100);
            // debug
            CIPUtils.debug(s);
            // end debug
            port.write(DeviceHelper.SACK);//get rid of the character.

            // An EOT (null) or "Z4113" means not debit, and "Z4115" means debit.
            if(s==null || s.Equals("Z4113"))
            {
                return false;
            }
            if(s.Equals("Z4115"))
            {
                return true;
            }
            // Any other reply, including "" after a timeout, shows DEBIT? again and is treated as
            // not debit.
            this.displayMessage("DEBIT?");
            return false;
        }
        public override void hostDone()
        {
            try
            {
                // Every step is inside one try, so an exception skips the later steps and hostDone
                // never throws.
                Thread.Sleep(this.msBeforeClosePort);
                this.sendPacket("Q2",false, true);//was asynch
                this.closePort();
                Thread.Sleep(this.msAfterClosePort);
            }
            catch(Exception )
            {
                //ignored
            }
        }

        public override void openPort()
        {
            this.port.Open();
        }

        public override void closePort()
        {
            this.port.Close();
        }

        public override void resetPinPad()
        {
            try{
                // Errors are ignored, so callers such as initializePinPad and getPin can reset
                // without handling failures.
                this.sendPacket("72",false, true);//was async
            }
            catch(Exception ) 
            {
                //ignored.
            }
        }

        protected override String enterPin(String account, bool isReturn, double amt)
        {

            // Clears any earlier prompt before ENTERPIN is shown and the PIN request is sent.
            resetPinPad();
            this.displayMessage("ENTERPIN");
            try
            {
                Thread.Sleep(500);
            }
            catch(Exception ) {}

            // see bottom of page 60 of the Vx Manual IDG.
            // "70" is the command, followed by the account number,
            // the field separator, 'C' (return) or 'D' (sale) and the amount.
            char returnCharacter;
            if(isReturn)
            {
                returnCharacter = 'C';
            }
            else
            {
                returnCharacter = 'D';
            }

            // Example: account "4500123" on a return gives "70", "4500123", the char 28 field
            // separator, 'C', then the amount text from formatAsAmount.
            this.sendPacket("70" +account + (char)28 + returnCharacter
                + CIPUtils.formatAsAmount(amt),false, true);//was async
            //WAIT UP TO pinEntrySeconds FOR PIN ENTRY to COMPLETE.
            String s = this.getPacket(pinEntrySeconds*1000);
            try
            {
                Thread.Sleep(300);
            }
            catch(Exception ) {}
            // An empty reply (timeout) or null (EOT) resets the pad, and a real reply is answered
            // with SACK; either way the raw reply is returned.
            if(s==null||s.Length==0){this.resetPinPad();}
            else
            {
                port.write(DeviceHelper.SACK);
            }
            return s;

        }//end function

    }
}
