/*
 * Drives one USB camera through the CyUSB library, chosen by its position among attached devices
 * with the VID/PID pair. Start finds the device and configures the sensor through vendor control
 * requests and I2C register writes read from config_e3.ccf. It then runs two threads: GrabSync
 * locks onto a five-byte header in 512-byte bulk reads and reads whole frames into the Images
 * queue, and a delivery thread takes frames off the queue and raises OnNewFrame. Both threads
 * share Images under a lock and run while IsTransmitting is set. Stop clears that flag, after
 * which GrabSync disposes the device and raises OnStopped; EEPROM data moves in 32-byte blocks
 * from address 0x1000.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using System.Collections.Generic;
using System.IO;
using System.Collections;

namespace TELVAREN.VideoDev.Windows
{
    public class CySensorWindowsVideoSource2 : VideoSource
    {
        /// <summary>
        /// Null until Start finds a matching device. Every control and bulk transfer goes through
        /// it, so the I2C, GPIO and EEPROM methods need Start to have run first.
        /// </summary>
        CyUSB.CyUSBDevice MyDevice = null;
        CyUSB.CyControlEndPoint CtrlEndPt = null;
        /// <summary>
        /// Enumerated once in the constructor. Start searches this list, while SensorNum builds its
        /// own.
        /// </summary>
        CyUSB.USBDeviceList UsbDevices = null;

        readonly byte VX_AA = 0xaa;
        readonly byte VX_AC = 0xac;
        readonly byte I2C_WRITE = 0xfe;
        readonly byte VX_GAIN = 0x35;
        readonly byte VX_SHUTTER = 0x0b;
        readonly byte VX_WIDTH = 0x04;
        readonly byte VX_HEIGHT = 0x03;
        readonly byte VX_GPIO = 0xfc;
        readonly byte EEPROM_WRITE = 0xf4;
        readonly byte EEPROM_READ = 0xf3;


        /// <summary>
        /// First EEPROM address used; block k of a transfer goes to StartEEPROMAddress + 32*k.
        /// </summary>
        readonly UInt16 StartEEPROMAddress = 0x1000;
        /// <summary>
        /// Largest chunk sent in one EEPROM control transfer.
        /// </summary>
        readonly byte EEPROM_MAX_LEN = 32;

        public static readonly int VID = 0x04B4;
        public static readonly int PID = 0x1003;

        /// <summary>
        /// A relative path, so it is resolved against the process working directory.
        /// </summary>
        string ConfigPath = @"config_e3.ccf";

        /// <summary>
        /// Set by Start and cleared by Stop. Both worker threads loop on it, and GrabSync also
        /// checks it inside its header-search loops so a stop can end a search.
        /// </summary>
        private bool IsTransmitting;

        public override bool IsConnected
        {
            get
            {
                // Checks only the list captured at construction. A NullReferenceException from
                // DeviceIndex is taken to mean the device is gone.
                if (MyDevice != null && UsbDevices != null)
                {
                    try
                    {
                        UsbDevices.DeviceIndex(MyDevice);
                        return true;
                    }
                    catch (NullReferenceException)
                    {
                        return false;
                    }
                }

                return false;
            }
        }


        public override int Exposure
        {
            get
            {
                return base.Exposure;
            }
            set
            {
                // The base keeps the value even before Start; the register is written only once a
                // device is open. The cast to ushort wraps large values, e.g. 70000 is sent as
                // 4464.
                base.Exposure = value;
                if (MyDevice != null)
                    WriteI2C(VX_SHUTTER, (ushort)value);
            }
        }


        public static int SensorNum
        {
            get
            {
                // Builds and disposes a fresh list on each read, so the count reflects the devices
                // present at that moment.
                CyUSB.USBDeviceList usbDevices = new CyUSB.USBDeviceList(CyUSB.CyConst.DEVICES_CYUSB);
                Console.WriteLine("Total Connected: " + usbDevices.Count.ToString());
                int num = 0;

                for (int i = 0; i < usbDevices.Count; i++)
                {
                    Console.WriteLine("Scanning device: " + usbDevices[i].VendorID.ToString() + "/" + usbDevices[i].ProductID.ToString());
                    if ((usbDevices[i].VendorID == VID) && (usbDevices[i].ProductID == PID))
                    {
                        num++;
                    }
                }

                usbDevices.Dispose();
                return num;
            }
        }

        /// <summary>
        /// Filled by the grab thread and drained by the delivery thread, always under lock
        /// (Images). Trimming after each enqueue keeps it at no more than ten frames.
        /// </summary>
        Queue<byte[]> Images = new Queue<byte[]>();

        /// <summary>
        /// Defaults used until LoadConfig finds width or height registers in the config file.
        /// GrabSync sizes its buffers from these values, which is why LoadConfig runs before the
        /// grab thread starts.
        /// </summary>
        int _FrameWidth = 640;
        public override int FrameWidth
        {
            get { return _FrameWidth; }
        }

        int _FrameHeight = 480;
        public override int FrameHeight
        {
            get { return _FrameHeight; }
        }

        /// <summary>
        /// The frame the grab thread is filling. After a complete frame is queued it is replaced by
        /// a new array, so the queued one is not overwritten.
        /// </summary>
        public byte[] Buffer;

        /// <summary>
        /// Only enumerates devices and stores the zero-based Index; nothing is opened until Start.
        /// </summary>
        public CySensorWindowsVideoSource2(int index)
            : base()
        {
            UsbDevices = new CyUSB.USBDeviceList(CyUSB.CyConst.DEVICES_CYUSB);
            Index = index;
        }

        public override void SwitchFilter(bool b)
        {
            if (b)
            {
                SetGPIO((byte)0x40, (byte)0x01);
                System.Threading.Thread.Sleep(100);
                SetGPIO((byte)0x40, (byte)0x00);
            }
            else
            {
                SetGPIO((byte)0x80, (byte)0x01);
                System.Threading.Thread.Sleep(100);
                SetGPIO((byte)0x80, (byte)0x00);
            }
        }

        public bool SetGPIO(byte index, byte state)
        {
            // The request is sent twice, and only the second transfer's result is returned.
            _SetGPIO(index, state);
            return _SetGPIO(index, state);
        }

        bool _SetGPIO(byte index, byte state)
        {
            Int32 Len = 1;
            // One-byte payload carrying the state; the GPIO line itself is selected through the
            // request's Value field.
            byte[] buf = new byte[1] { state };
            MyDevice.ControlEndPt.Target = CyUSB.CyConst.TGT_DEVICE;  // Target the device
            MyDevice.ControlEndPt.ReqType = CyUSB.CyConst.REQ_VENDOR;      // Set the req type to VENDOR
            MyDevice.ControlEndPt.Direction = CyUSB.CyConst.DIR_TO_DEVICE;     // Writing to CY chip
            MyDevice.ControlEndPt.ReqCode = VX_GPIO;     // Set the VendorCmd
            MyDevice.ControlEndPt.Value = index;        // Set the Address
            MyDevice.ControlEndPt.Index = 0;            // Set to Zero. An index of 0x0102 translates to a target of 0x01 and a register offset of 0x02

            bool xferOk = MyDevice.ControlEndPt.XferData(ref buf, ref Len);
            return xferOk;
        }

        public override void Start()
        {
            // Index is zero-based among matching devices. With two sensors attached, Index 1 needs
            // SensorNum to be 2; the loop then skips the first match (cur 0) and picks the second
            // (cur 1).
            if (SensorNum > Index)
            {
                int cur = 0;
                // Print out all the devices in the chain.
                for (int i = 0; i < UsbDevices.Count; i++)
                {
                    Console.WriteLine("Scanning device: " + UsbDevices[i].VendorID.ToString() + "/" + UsbDevices[i].ProductID.ToString());
                    if ((UsbDevices[i].VendorID == VID) && (UsbDevices[i].ProductID == PID))
                    {
                        if (cur == Index)
                        {
                            MyDevice = UsbDevices[i] as CyUSB.CyUSBDevice;
                            break;
                        }

                        cur++;
                    }
                }

                if (MyDevice != null)
                {
                    // Device is found.
                    CtrlEndPt = MyDevice.ControlEndPt;
                    // Must be set before either thread starts, otherwise their while loops exit at
                    // once.
                    IsTransmitting = true;

                    // Runs on the calling thread before grabbing and can change FrameWidth and
                    // FrameHeight. If the config file cannot be read it throws, and neither thread
                    // has been started.
                    LoadConfig();

                    Thread t = new Thread(GrabSync);
                    t.Name = "Image-Grabbing-Thread";
                    t.Priority = ThreadPriority.Highest;
                    t.Start();
                    t.Priority = ThreadPriority.Highest;

                    // Delivery thread: takes at most one frame per pass and sleeps 10 ms between
                    // passes, so it delivers no more than about 100 frames a second.
                    Thread s = new Thread(() =>
                    {
                        while (IsTransmitting)
                        {
                            byte[] image = null;
                            lock (Images)
                                if (Images.Count > 0)
                                    image = Images.Dequeue();
                            if (image != null)
                            {
                                unsafe
                                {
                                    // The array is pinned only while OnNewFrame runs, so handlers
                                    // must copy the pixels before returning rather than keep the
                                    // pointer.
                                    fixed (byte* imgPtr = &image[0])
                                    {
                                        OnNewFrame((IntPtr)imgPtr);
                                    }
                                }
                            }

                            Thread.Sleep(10);
                        }

                        // Frames still queued when transmission stops are discarded.
                        lock (Images)
                            Images.Clear();

                    });

                    s.Start();
                    s.Priority = ThreadPriority.Highest;

                    IsStarted = true;
                    return;
                }
            }

            // Reached both when too few matching devices are counted and when the search loop
            // finds no match at Index.
            throw new ApplicationException("Could not find the device Index, its not connected.");
        }

        /// <summary>
        /// Repeats the header search that opens GrabSync. It keeps sending the VX_AC request and
        /// reading 512-byte blocks into a frame-sized Buffer until the first five bytes equal the
        /// pattern in the loop condition, or transmission stops.
        /// </summary>
        void SyncFIFOs()
        {
            Int32 Len = 0;
            byte[] buf = new byte[1] { 0x01 };
            bool BlockSample = false;
            int XferSize = 512;
            int Size = FrameWidth * FrameHeight;
            Buffer = new byte[Size];

            if (MyDevice.BulkInEndPt != null)
            {
                // Each 512-byte read in the search may wait up to 1000 ms.
                MyDevice.BulkInEndPt.TimeOut = 1000;

                while (IsTransmitting && (Buffer[0] != 0xff || Buffer[1] != 0x00 || Buffer[2] != 0x0f || Buffer[3] != 0x00 || Buffer[4] != 0xff))
                {
                    CtrlEndPt.Target = CyUSB.CyConst.TGT_DEVICE;  // Target the device
                    CtrlEndPt.ReqType = CyUSB.CyConst.REQ_VENDOR;      // Set the req type to VENDOR
                    CtrlEndPt.Direction = CyUSB.CyConst.DIR_TO_DEVICE;     // Writing to CY chip
                    CtrlEndPt.ReqCode = VX_AC;     // Set the VendorCmd
                    CtrlEndPt.Value = 0x0000;        // Set the Address
                    CtrlEndPt.Index = 0;           // Set to Zero. An index of 0x0102 translates to a target of 0x01 and a register offset of 0x02

                    // The result of this request is not checked; only the bulk read's result
                    // decides what happens next.
                    CtrlEndPt.XferData(ref buf, ref Len);


                    //Read the transfer
                    bool xferOk = MyDevice.BulkInEndPt.XferData(ref Buffer, ref XferSize, BlockSample);

                    // A failed read aborts and resets the bulk endpoint, and the loop then tries
                    // again.
                    if (xferOk == false)
                    {
                        Console.WriteLine("Bulk transfer failed!");
                        Console.WriteLine(CyUSB.CyUSBDevice.UsbdStatusString(MyDevice.BulkInEndPt.NtStatus));
                        MyDevice.BulkInEndPt.Abort();
                        MyDevice.BulkInEndPt.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Overlapped variant of the grab loop. After SyncFIFOs it keeps four whole-frame bulk
        /// reads queued and services them in round-robin order, so the device always has buffers
        /// waiting.
        /// </summary>
        unsafe void GrabAsync()
        {
            Console.WriteLine("START");

            int SizeofBuffers = FrameWidth * FrameHeight;
            // SyncFIFOs, called next, sets this timeout to 1000 ms.
            MyDevice.BulkInEndPt.TimeOut = 100;

            SyncFIFOs();
            int XferLen = 4;
            int PingPongInTimeOutMSec = 1500;

            // Per slot: the data buffer, the library's own overlap buffer, and a byte array that
            // holds an OVERLAPPED structure with its event handle.
            byte[][] bufarray = new byte[XferLen][];
            byte[][] bufov = new byte[XferLen][];
            byte[][] IsoOvLapIn = new byte[XferLen][];
            MyDevice.BulkInEndPt.XferSize = SizeofBuffers;

            int timeout1;
            Int32 Len = SizeofBuffers;

            // Allocate and start up our transfers.
            for (int i = 0; i < XferLen; i++)
            {
                bufarray[i] = new byte[SizeofBuffers];
                bufov[i] = new byte[SizeofBuffers];
                IsoOvLapIn[i] = new byte[SizeofBuffers];


                //2 . Assign events and initiate transfers

                // Create Event
                fixed (byte* tmpOvLapPtr = IsoOvLapIn[i])
                {
                    // The OVERLAPPED structure is written in place at the start of the byte array;
                    // its event is later passed to WaitForXfer.
                    CyUSB.OVERLAPPED* tmpOvLap = (CyUSB.OVERLAPPED*)tmpOvLapPtr;
                    tmpOvLap->hEvent = CyUSB.PInvoke.CreateEvent(0, 0, 0, 0);
                }
            }

            // All four reads are queued before the loop so that several frames can be in flight at
            // once.
            for (int i = 0; i < XferLen; i++)
                MyDevice.BulkInEndPt.BeginDataXfer(ref bufov[i], ref bufarray[i], ref Len, ref IsoOvLapIn[i]);

            int j = 0;

            // Looping to transfer data
            while (IsTransmitting)
            {
                // Reset because FinishDataXfer reports the received byte count through Len.
                Len = SizeofBuffers;

                //3. WaitforXfer
                fixed (byte* tmp0 = IsoOvLapIn[j])
                {
                    CyUSB.OVERLAPPED* inOvLap1 = (CyUSB.OVERLAPPED*)tmp0;

                    timeout1 = PingPongInTimeOutMSec;  //1500ms
                    // After 1500 ms without completion the transfer is aborted, and the code then
                    // waits for the event with no time limit, so the slot is finished before it is
                    // reused.
                    if (!MyDevice.BulkInEndPt.WaitForXfer(inOvLap1->hEvent, (uint)timeout1))
                    {
                        MyDevice.BulkInEndPt.Abort();
                        CyUSB.PInvoke.WaitForSingleObject(inOvLap1->hEvent, uint.MaxValue);
                    }
                }


                // 4. Finish data Xfer
                if (MyDevice.BulkInEndPt.FinishDataXfer(ref bufov[j], ref bufarray[j], ref Len, ref IsoOvLapIn[j]))
                {
                    Console.WriteLine("log: " + Len.ToString());
                    // Only complete frames are queued. The slot then gets a new array so the next
                    // read cannot overwrite the queued frame; once the queue reaches ten, its
                    // oldest frame is dropped.
                    if (Len >= SizeofBuffers)
                    {
                        lock (Images)
                            Images.Enqueue(bufarray[j]);

                        bufarray[j] = new byte[SizeofBuffers];
                        lock (Images)
                            if (Images.Count >= 10) this.Images.Dequeue();
                    }
                }
                // The slot is resubmitted whether or not the finished transfer succeeded, and j
                // then advances cyclically 0, 1, 2, 3, 0.
                MyDevice.BulkInEndPt.BeginDataXfer(ref bufov[j], ref bufarray[j], ref SizeofBuffers, ref IsoOvLapIn[j]);

                j++;
                if (j == XferLen)
                {
                    j = 0;
                }
            }

            // On stop, pending transfers are aborted, and each of the four slots is waited on and
            // finished before the method returns.
            MyDevice.BulkInEndPt.Abort();

            for (j = 0; j < XferLen; j++)
            {
                Len = SizeofBuffers;
                fixed (byte* tmp1 = IsoOvLapIn[j])
                {
                    CyUSB.OVERLAPPED* inOvLap2 = (CyUSB.OVERLAPPED*)tmp1;

                    timeout1 = PingPongInTimeOutMSec;
                    if (!MyDevice.BulkInEndPt.WaitForXfer(inOvLap2->hEvent, (uint)timeout1))
                    {
                        MyDevice.BulkInEndPt.Abort();
                        CyUSB.PInvoke.WaitForSingleObject(inOvLap2->hEvent, uint.MaxValue);
                    }
                }
                MyDevice.BulkInEndPt.FinishDataXfer(ref bufov[j], ref bufarray[j], ref Len, ref IsoOvLapIn[j]);
            }
        }

        /// <summary>
        /// Runs on the grab thread. It first searches 512-byte reads for the five-byte header, then
        /// alternates between reading one whole frame and searching for the next header.
        /// </summary>
        void GrabSync()
        {
            if (MyDevice != null)
            {
                Int32 Len = 0;
                byte[] buf = new byte[1] { 0x01 };
                bool BlockSample = false;
                int XferSize = 512;
                bool IsSynced = false;
                bool IsSyncing = false;

                int size = FrameWidth * FrameHeight;
                Buffer = new byte[size];

                
                if (MyDevice.BulkInEndPt != null)
                {
                    MyDevice.BulkInEndPt.TimeOut = 1000;

                    // Same header search as SyncFIFOs.
                    while (IsTransmitting && (Buffer[0] != 0xff || Buffer[1] != 0x00 || Buffer[2] != 0x0f || Buffer[3] != 0x00 || Buffer[4] != 0xff))
                    {
                        CtrlEndPt.Target = CyUSB.CyConst.TGT_DEVICE;  // Target the device
                        CtrlEndPt.ReqType = CyUSB.CyConst.REQ_VENDOR;      // Set the req type to VENDOR
                        CtrlEndPt.Direction = CyUSB.CyConst.DIR_TO_DEVICE;     // Writing to CY chip
                        CtrlEndPt.ReqCode = VX_AC;     // Set the VendorCmd
                        CtrlEndPt.Value = 0x0000;        // Set the Address
                        CtrlEndPt.Index = 0;           // Set to Zero. An index of 0x0102 translates to a target of 0x01 and a register offset of 0x02

                        CtrlEndPt.XferData(ref buf, ref Len);

                        //Read the transfer
                        bool xferOk = MyDevice.BulkInEndPt.XferData(ref Buffer, ref XferSize, BlockSample);

                        if (xferOk == false)
                        {
                            Console.WriteLine("Bulk transfer failed!");
                            Console.WriteLine(CyUSB.CyUSBDevice.UsbdStatusString(MyDevice.BulkInEndPt.NtStatus));
                            MyDevice.BulkInEndPt.Abort();
                            MyDevice.BulkInEndPt.Reset();
                        }
                    }

                    // IsSyncing stays true from here on, so every pass of the loop below reads a
                    // frame. IsSynced makes the following pass search for the next header first.
                    IsSyncing = true;

                    while (IsTransmitting)
                    {
                        // Runs on the pass after a frame read: it resends VX_AC, then reads
                        // 512-byte blocks until the header reappears.
                        if (IsSynced)
                        {
                            IsSynced = false;
                            byte[] buffer = new byte[1] { 0x01 };
                            CtrlEndPt.Target = CyUSB.CyConst.TGT_DEVICE;  // Target the device
                            CtrlEndPt.ReqType = CyUSB.CyConst.REQ_VENDOR;      // Set the req type to VENDOR
                            CtrlEndPt.Direction = CyUSB.CyConst.DIR_TO_DEVICE;     // Writing to CY chip
                            CtrlEndPt.ReqCode = VX_AC;     // Set the VendorCmd
                            CtrlEndPt.Value = 0x0000;        // Set the Address
                            CtrlEndPt.Index = 0;           // Set to Zero. An index of 0x0102 translates to a target of 0x01 and a register offset of 0x02

                            CtrlEndPt.XferData(ref buffer, ref Len);

                            if (MyDevice.BulkInEndPt != null)
                            {
                                int offset = -1;
                                MyDevice.BulkInEndPt.TimeOut = 1000;
                                // After a complete frame, Buffer is a new zeroed array, so this
                                // test fails and at least one block is read before the next frame
                                // read.
                                while (IsTransmitting && (Buffer[0] != 0xff || Buffer[1] != 0x00 || Buffer[2] != 0x0f || Buffer[3] != 0x00 || Buffer[4] != 0xff))
                                {
                                    offset++;

                                    //Read the transfer
                                    MyDevice.BulkInEndPt.XferData(ref Buffer, ref XferSize, BlockSample);

                                    // offset starts at -1, so the VX_AC request is sent again on
                                    // the second block read of this search only.
                                    if (offset == 1)
                                    {
                                        CtrlEndPt.Target = CyUSB.CyConst.TGT_DEVICE;  // Target the device
                                        CtrlEndPt.ReqType = CyUSB.CyConst.REQ_VENDOR;      // Set the req type to VENDOR
                                        CtrlEndPt.Direction = CyUSB.CyConst.DIR_TO_DEVICE;     // Writing to CY chip
                                        CtrlEndPt.ReqCode = VX_AC;     // Set the VendorCmd
                                        CtrlEndPt.Value = 0x0000;        // Set the Address
                                        CtrlEndPt.Index = 0;           // Set to Zero. An index of 0x0102 translates to a target of 0x01 and a register offset of 0x02

                                        CtrlEndPt.XferData(ref buffer, ref Len);
                                    }
                                }

                                IsSyncing = true;
                            }
                        }

                        if (IsSyncing)
                        {
                            // A frame read asks for FrameWidth*FrameHeight bytes, which is 307200
                            // at the default 640x480.
                            MyDevice.BulkInEndPt.XferSize = FrameWidth * FrameHeight;
                            MyDevice.BulkInEndPt.TimeOut = 1000;

                            // size comes back as the number of bytes received and is reset below
                            // before the next read.
                            MyDevice.BulkInEndPt.XferData(ref Buffer, ref size, BlockSample);
                            IsSynced = true;


                            // A short read is only logged; the frame is not queued and Buffer is
                            // kept. A complete frame is queued, and the oldest frame is dropped
                            // once the queue reaches ten.
                            if (!(size < FrameWidth * FrameHeight))
                            {
                                lock (Images)
                                    Images.Enqueue(Buffer);
                                Buffer = new byte[Buffer.Length];
                                lock (Images)
                                    if (Images.Count >= 10) this.Images.Dequeue();
                            }
                            else
                            {
                                Console.WriteLine("Incomplete image");
                            }

                            size = FrameWidth * FrameHeight;
                        }
                    }
                }
            }
            else
            {
                // Thrown on the grab thread, not to the caller of Start.
                throw new ApplicationException("Device is null, so not connected!");
            }

            // Reached after Stop ends the loops, or straight away when the device has no bulk-in
            // endpoint. The device is disposed here on the grab thread, and OnStopped is raised
            // with a null pointer.
            MyDevice.Dispose();
            base.OnStopped(IntPtr.Zero);
        }

        /// <summary>
        /// Sends VX_AA, writes the current height and width, then applies the register lines from
        /// ConfigPath in file order.
        /// </summary>
        void LoadConfig()
        {
            Int32 Len = 0;
            byte[] buf = new byte[1] { 0x01 };

            //Make sure we are on 640x480 to start. At the minimum this resets the windowing also!
            CtrlEndPt.Target = CyUSB.CyConst.TGT_DEVICE;  // Target the device
            CtrlEndPt.ReqType = CyUSB.CyConst.REQ_VENDOR;      // Set the req type to VENDOR
            CtrlEndPt.Direction = CyUSB.CyConst.DIR_TO_DEVICE;     // Writing to CY chip
            CtrlEndPt.ReqCode = VX_AA;     // Set the VendorCmd
            CtrlEndPt.Value = 0x0000;        // Set the Address
            CtrlEndPt.Index = 0;           // Set to Zero. An index of 0x0102 translates to a target of 0x01 and a register offset of 0x02

            CtrlEndPt.XferData(ref buf, ref Len);

            // Uses the frame size as it stands before the file is read; width or height lines in
            // the file overwrite these registers later.
            WriteI2C(VX_HEIGHT, (ushort)FrameHeight);
            WriteI2C(VX_WIDTH, (ushort)FrameWidth);

            try
            {
                using (StreamReader reader = new StreamReader(new FileStream(ConfigPath, FileMode.Open, FileAccess.Read)))
                {
                    string line = "";
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Only lines that begin exactly with "REG= " are used. Example: "REG=
                        // 04,\t752 // w" becomes "04,752 ", giving register 0x04 (VX_WIDTH) and
                        // value 752, so _FrameWidth becomes 752.
                        if (line.StartsWith("REG= "))
                        {
                            line = line.Replace("REG= ", "");
                            int offset = line.IndexOf("//");
                            // Text from "//" onward is dropped as a comment.
                            if (offset > 0)
                            {
                                line = line.Remove(offset);
                            }
                            line = line.Replace("\t", "");

                            string[] str = line.Split(',');
                            if (str.Length >= 2)
                            {
                                // The register address is parsed as hexadecimal and the value as
                                // decimal. A malformed number throws and is reported through the
                                // ApplicationException below.
                                byte addr = Convert.ToByte(str[0].Trim(), 16);
                                ushort value = Convert.ToUInt16(str[1].Trim());

                                if (addr == VX_WIDTH) _FrameWidth = value;
                                if (addr == VX_HEIGHT) _FrameHeight = value;

                                // A failed I2C write is only logged and does not stop loading.
                                bool s = WriteI2C(addr, value);
                                Console.WriteLine("Write: " + s.ToString() + " addr: " + addr.ToString() + " value: " + value.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                // Any read or parse error, including a missing file, becomes an
                // ApplicationException naming the path.
                throw new ApplicationException("Could not load CMOS configuration file: " + ConfigPath);
            }
        }

        /// <summary>
        /// The payload is the register address followed by the value's high byte, then its low
        /// byte, on a little-endian host. For example, 480 (0x01E0) is sent as addr, 0x01, 0xE0.
        /// </summary>
        bool _WriteI2C(Byte addr, UInt16 value)
        {
            Int32 Len = 3;
            byte[] _buf = BitConverter.GetBytes(value);
            byte[] buf = new byte[3] { addr, _buf[1], _buf[0] };

            MyDevice.ControlEndPt.Target = CyUSB.CyConst.TGT_DEVICE;  // Target the device
            MyDevice.ControlEndPt.ReqType = CyUSB.CyConst.REQ_VENDOR;      // Set the req type to VENDOR
            MyDevice.ControlEndPt.Direction = CyUSB.CyConst.DIR_TO_DEVICE;     // Writing to CY chip
            MyDevice.ControlEndPt.ReqCode = I2C_WRITE;     // Set the VendorCmd
            MyDevice.ControlEndPt.Value = 0x0000;        // Set the Address
            MyDevice.ControlEndPt.Index = 0;           // Set to Zero. An index of 0x0102 translates to a target of 0x01 and a register offset of 0x02

            Console.WriteLine(addr.ToString() + " " + _buf[1].ToString() + " " + _buf[0].ToString());

            bool xferOk = MyDevice.ControlEndPt.XferData(ref buf, ref Len);
            return xferOk;
        }

        public bool WriteI2C(Byte addr, UInt16 value)
        {
            // Sends the write twice and returns only the second transfer's result.
            _WriteI2C(addr, value);
            return _WriteI2C(addr, value);
        }

        public override void Stop()
        {
            // Only signals the threads. Each finishes the blocking transfer it is in before
            // exiting, and the grab thread disposes the device afterwards.
            IsTransmitting = false;
        }

        /// <summary>
        /// Reads length bytes into data, which must have room for them: whole 32-byte blocks from
        /// 0x1000 onward, then the remainder. For length 70, blocks are read at 0x1000 and 0x1020,
        /// then 6 bytes from 0x1040; it returns 0 on success and -1 on failure.
        /// </summary>
        protected override unsafe int LoadEEPROM(byte* data, int length)
        {
            int i = 0;
            int error = 0;

            int tlen = EEPROM_MAX_LEN;

            MyDevice.ControlEndPt.Target = CyUSB.CyConst.TGT_DEVICE;  // Target the device
            MyDevice.ControlEndPt.ReqType = CyUSB.CyConst.REQ_VENDOR;      // Set the req type to VENDOR
            MyDevice.ControlEndPt.Direction = CyUSB.CyConst.DIR_FROM_DEVICE;     // Reading from CY chip
            MyDevice.ControlEndPt.ReqCode = EEPROM_READ;     // Set the VendorCmd
            MyDevice.ControlEndPt.Index = 0;           // Set to Zero. An index of 0x0102 translates to a target of 0x01 and a register offset of 0x02

            for (i = 0; i + EEPROM_MAX_LEN <= length; i += EEPROM_MAX_LEN)
            {
                tlen = EEPROM_MAX_LEN;

                // 10 ms pause before each whole block.
                Thread.Sleep(10);
                MyDevice.ControlEndPt.Value = (ushort)(StartEEPROMAddress + i);             // Set the Address

                byte[] buf = new byte[tlen];
                error = MyDevice.ControlEndPt.XferData(ref buf, ref tlen) == true ? 0 : -1;
                // A whole block that fails or comes back short ends the read with -1; blocks
                // already copied stay in data.
                if (error < 0 || tlen < EEPROM_MAX_LEN) return -1;

                Marshal.Copy(buf, 0, new IntPtr(data + i), tlen);
            }

            if (length % EEPROM_MAX_LEN > 0)
            {
                tlen = EEPROM_MAX_LEN;

                MyDevice.ControlEndPt.Value = (ushort)(StartEEPROMAddress + i);             // Set the Address

                byte[] buf = new byte[tlen];
                // Only the remaining bytes are requested, and as many bytes as the transfer
                // reports are copied. This transfer's result is what the method returns.
                tlen = length % EEPROM_MAX_LEN;
                error = MyDevice.ControlEndPt.XferData(ref buf, ref tlen) == true ? 0 : -1;
                Marshal.Copy(buf, 0, new IntPtr(data + i), tlen);
            }

            return error;
        }

        /// <summary>
        /// Writes one 32-byte block at 0x1000 holding n, then 0x01, then zeros. This overwrites the
        /// start of the area used by LoadEEPROM and SaveEEPROM.
        /// </summary>
        public bool TestSaveEEPROM(byte n)
        {
            MyDevice.ControlEndPt.Target = CyUSB.CyConst.TGT_DEVICE;  // Target the device
            MyDevice.ControlEndPt.ReqType = CyUSB.CyConst.REQ_VENDOR;      // Set the req type to VENDOR
            MyDevice.ControlEndPt.Direction = CyUSB.CyConst.DIR_TO_DEVICE;     // Writing to CY chip
            MyDevice.ControlEndPt.ReqCode = EEPROM_WRITE;     // Set the VendorCmd
            MyDevice.ControlEndPt.Value = StartEEPROMAddress;        // Set the Address
            MyDevice.ControlEndPt.Index = 0;           // Set to Zero. An index of 0x0102 translates to a target of 0x01 and a register offset of 0x02


            byte[] buf = new byte[EEPROM_MAX_LEN];
            buf[0] = n;
            buf[1] = 0x01;

            int length = EEPROM_MAX_LEN;

            return MyDevice.ControlEndPt.XferData(ref buf, ref length);
        }

        /// <summary>
        /// Reads the block at 0x1000 and stores its first byte in n. n is left unchanged when the
        /// read fails or returns no bytes.
        /// </summary>
        public bool TestLoadEEPROM(ref byte n)
        {
            MyDevice.ControlEndPt.Target = CyUSB.CyConst.TGT_DEVICE;  // Target the device
            MyDevice.ControlEndPt.ReqType = CyUSB.CyConst.REQ_VENDOR;      // Set the req type to VENDOR
            MyDevice.ControlEndPt.Direction = CyUSB.CyConst.DIR_FROM_DEVICE;     // Reading from CY chip
            MyDevice.ControlEndPt.ReqCode = EEPROM_READ;     // Set the VendorCmd
            MyDevice.ControlEndPt.Value = StartEEPROMAddress;        // Set the Address
            MyDevice.ControlEndPt.Index = 0;           // Set to Zero. An index of 0x0102 translates to a target of 0x01 and a register offset of 0x02


            byte[] buf = new byte[EEPROM_MAX_LEN];
            int length = EEPROM_MAX_LEN;

            if (MyDevice.ControlEndPt.XferData(ref buf, ref length) && length > 0) n = buf[0];
            else return false;

            return true;
        }

        /// <summary>
        /// Mirror of LoadEEPROM: copies data to the device in 32-byte blocks from 0x1000, then the
        /// remainder. The first failed block stops the write with -1, and a length of 0 sends
        /// nothing and returns 0.
        /// </summary>
        protected override unsafe int SaveEEPROM(byte* data, int length)
        {
            int i = 0;
            int error = 0;

            int tlen = EEPROM_MAX_LEN;

            MyDevice.ControlEndPt.Target = CyUSB.CyConst.TGT_DEVICE;  // Target the device
            MyDevice.ControlEndPt.ReqType = CyUSB.CyConst.REQ_VENDOR;      // Set the req type to VENDOR
            MyDevice.ControlEndPt.Direction = CyUSB.CyConst.DIR_TO_DEVICE;     // Writing to CY chip
            MyDevice.ControlEndPt.ReqCode = EEPROM_WRITE;     // Set the VendorCmd
            MyDevice.ControlEndPt.Index = 0;           // Set to Zero. An index of 0x0102 translates to a target of 0x01 and a register offset of 0x02

            for (i = 0; i + EEPROM_MAX_LEN <= length; i += EEPROM_MAX_LEN)
            {
                tlen = EEPROM_MAX_LEN;

                // 10 ms pause before each whole block; there is no pause before the remainder.
                Thread.Sleep(10);
                MyDevice.ControlEndPt.Value = (ushort)(StartEEPROMAddress + i);        // Set the Address

                byte[] buf = new byte[tlen];
                Marshal.Copy((IntPtr)(data + i), buf, 0, tlen);
                error = MyDevice.ControlEndPt.XferData(ref buf, ref tlen) == true ? 0 : -1;

                if (error < 0) return error;
            }

            if (length % EEPROM_MAX_LEN > 0)
            {
                tlen = length % EEPROM_MAX_LEN;

                MyDevice.ControlEndPt.Value = (ushort)(StartEEPROMAddress + i);        // Set the Address

                byte[] buf = new byte[tlen];
                Marshal.Copy((IntPtr)(data + i), buf, 0, tlen);
                error = MyDevice.ControlEndPt.XferData(ref buf, ref tlen) == true ? 0 : -1;
            }

            return error;
        }

    }
}
