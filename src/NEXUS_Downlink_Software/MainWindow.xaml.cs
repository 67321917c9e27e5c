/*
 * Drives a serial link to a TNC and turns what it receives into per-packet history and saved log
 * files. Data arrives on the port's event thread in Recieve and is passed to the UI thread in
 * SERIAL_RECEIVE. That method adds it to LOG_TEXT and, one character at a time, to PACKET_BOX,
 * whose change handler runs CW_RECEIVE or FM_RECEIVE to split off a packet whenever the box ends
 * with the call sign. Port settings come from Setup_DL.xml, which is rebuilt with defaults
 * whenever it cannot be loaded, and TNC_Send sends mode commands once the port is open. The
 * combo-box handlers keep index fields that FolderName and Header_Info turn into a file name and
 * header, which Downlink_Data_SAVE writes through AUTO_LOG_SAVE.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.Xml;
using System.Text;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Threading;

namespace NEXUS_Downlink_Software

{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Window_Loaded gives the port defaults, and Button_CONNECT replaces them with values from
        /// Setup_DL.xml just before Open.
        /// </summary>
        SerialPort serial = new SerialPort();

        string recieved_data;//シリアルポートより受信したデータを格納する変数
        /// <summary>
        /// Lets the serial event thread hand the received text to SERIAL_RECEIVE through the
        /// Dispatcher.
        /// </summary>
        delegate void UpdateUiTextDelegate(string text);

        DispatcherTimer dispatcherTimer;  //ステータスバー時刻更新用

        /// <summary>
        /// Index into Pol. The value 3 selects "---_", meaning no polarization was chosen, and
        /// Downlink_Data_SAVE refuses to save while Pol_I is 3.
        /// </summary>
        int Pol_I = 3;
        /// <summary>
        /// Selection indexes mirrored from the combo boxes. -1 means nothing is selected, and index
        /// 0 of either detail box is a prompt item; Downlink_Data_SAVE treats both as missing
        /// information.
        /// </summary>
        int Mod_I = -1;
        int DataCon_D1_I = -1;
        int DataCon_I = -1;
        int DataCon_D2_I = -1;

        string DataCon;
        /// <summary>
        /// Name fragments that FolderName joins into the file name. Mod_I and Pol_I index these
        /// arrays, so Pol_I 0 adds "Hor_" and Mod_I 0 adds "FM(A)_".
        /// </summary>
        string[] Mod = {"FM(A)_", "FM(G)_", "F(1200)_", "F(2400)_", "F(4800)_", "F(9600)_", "F(14400)_", "F(19200)_", "Q_"};
        string[] Pol = { "Hor_", "Ver_", "Cir_", "---_" };
        /// <summary>
        /// Header_Info fills header and FolderName fills FileName. While FileName is null,
        /// AUTO_LOG_SAVE writes nothing.
        /// </summary>
        string header = null;
        string FileName = null;
        /// <summary>
        /// Collects everything received or echoed since the last save, with its spaces kept. While
        /// it is non-null, Window_Closing refuses to close, and a completed save resets it to null.
        /// </summary>
        string LOG_TEXT = null;//ログ保存用

        /// <summary>
        /// With SEND_MODE 1, SerialCmdSend parses the text as hex digit pairs; with 0 it sends
        /// ASCII. Callers set it before each send. With RCV_MODE 0, Recieve reads text; with 1 it
        /// formats bytes as spaced hex. The RCV radio buttons set RCV_MODE.
        /// </summary>
        int SEND_MODE = 0;
        int RCV_MODE = 0;

        string CW_CUSTOM = "00000000";
        string CW_CUSTOM_RAW = "00000000";

        /// <summary>
        /// Counts packets split off by CW_RECEIVE or FM_RECEIVE since the last connect or save, and
        /// is shown in PACKET_NUM.
        /// </summary>
        int RCV_PACKET = 0;

        /// <summary>
        /// Created once and reused each time the setup screen opens.
        /// </summary>
        Window Window_Setup_D= new window_Setup_D();

        /// <summary>
        /// CALL_SIGN marks packet boundaries in CW mode, and its hex form CALL_SIGN_HEX marks them
        /// in the other modes. ULOK_SIGN is also split off in CW mode but is not counted.
        /// </summary>
        string CALL_SIGN = "JS1YAV";//アップリンクコマンド送信前のコールサイン
        string ULOK_SIGN = "UPLINK";//アップリンクコマンド送信後のACK

        /// <summary>
        /// Text pieces that Header_Info fills in. Because they are fields, a case Header_Info does
        /// not match leaves the previous text in place.
        /// </summary>
        string datetime;
        string pol;
        string sun;
        string datacon;

        /// <summary>
        /// Window_Loaded derives both from CALL_SIGN, and FM_RECEIVE compares the end of PACKET_BOX
        /// against CALL_SIGN_HEX.
        /// </summary>
        byte[] CALL_SIGN_BYTE;
        string CALL_SIGN_HEX;
        
        /// <summary>
        /// Hold the values from Setup_DL.xml. Setup_Read loads them and SAVE_SETUP writes them
        /// back.
        /// </summary>
        string SAVED_COM;
        string SAVED_DIRECTORY;
        string SAVED_RATE;
        string SAVED_DATABITS;
        string SAVED_PARITY;
        string SAVED_STOPBITS;
        string SAVED_FLOW;

        Dictionary<string, string> DIC_CW = new Dictionary<string, string>();
        double[] BUSSV_ARRAY = new double[22];
        public int reset = 0;

        public MainWindow()
        {
            InitializeComponent();
        }

        //シリアル受信処理
        private void SERIAL_RECEIVE(string text)
        {
            // Runs on the UI thread. LOG_TEXT keeps the text with its spaces for the saved file,
            // while PACKET_BOX gets it without spaces, so hex input "41 0D " appears as "410D" and
            // can be matched against CALL_SIGN_HEX.
            LOG_TEXT += text;
            text = text.Replace(" ", "");
            // Appending one character at a time raises TextChanged for each character. The sign
            // check therefore sees every intermediate end of the box and splits as soon as the
            // last sign character arrives.
            for (int i=0; text.Length > i; i++) PACKET_BOX.AppendText(text[i].ToString());
            PACKET_BOX.ScrollToEnd();
        }

        private void PACKET_BOX_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The string passed here is empty; the receive handlers work from PACKET_BOX.Text
            // itself.
            if (Radio_CW.IsChecked == true)
            {
                CW_RECEIVE(PACKET_BOX.Text.Substring(PACKET_BOX.Text.Length));
            }
            else
            {
                FM_RECEIVE(PACKET_BOX.Text.Substring(PACKET_BOX.Text.Length));
            }
        }

        private void CW_RECEIVE(string text)
        {
            // Matching the sign without its first character still catches a packet whose first
            // sign character was lost. Example: "ABCJS1YAV" ends with the full sign, so
            // SIGN_LENGTH is 6, "ABC" plus a line break goes to history, the count rises and the
            // box becomes "JS1YAV". For "ABCS1YAV", SIGN_LENGTH is 5 and "S1YAV" stays.
            if (PACKET_BOX.Text.EndsWith(CALL_SIGN.Substring(1)))
            {
                int SIGN_LENGTH = PACKET_BOX.Text.EndsWith(CALL_SIGN) ? CALL_SIGN.Length : CALL_SIGN.Length - 1;//先頭の1文字が欠けた場合は残りの長さで切り出す
                HISTORY_BOX.AppendText(PACKET_BOX.Text.Substring(0, PACKET_BOX.Text.Length - SIGN_LENGTH));
                // When the box holds only the sign there is no packet body, so no line break is
                // added and nothing is counted. This also covers the TextChanged raised when the
                // assignment below changes the text.
                if (PACKET_BOX.Text.Length != SIGN_LENGTH)
                {
                    HISTORY_BOX.AppendText("\r\n");
                    RCV_PACKET++;
                    PACKET_NUM.Text = RCV_PACKET.ToString();
                }
                HISTORY_BOX.ScrollToEnd();
                // Leaves the sign in the box so that it leads the next packet written to history.
                PACKET_BOX.Text = PACKET_BOX.Text.Substring(PACKET_BOX.Text.Length - SIGN_LENGTH);
            }            
            else if (PACKET_BOX.Text.EndsWith(ULOK_SIGN.Substring(1)))
            {
                int SIGN_LENGTH = PACKET_BOX.Text.EndsWith(ULOK_SIGN) ? ULOK_SIGN.Length : ULOK_SIGN.Length - 1;//先頭の1文字が欠けた場合は残りの長さで切り出す
                HISTORY_BOX.AppendText(PACKET_BOX.Text.Substring(0, PACKET_BOX.Text.Length - SIGN_LENGTH));
                if (PACKET_BOX.Text.Length != SIGN_LENGTH)
                {
                    HISTORY_BOX.AppendText("\r\n");
                }
                HISTORY_BOX.ScrollToEnd();
                PACKET_BOX.Text = PACKET_BOX.Text.Substring(PACKET_BOX.Text.Length - SIGN_LENGTH);
            }
        }

        private void FM_RECEIVE(string text)
        {
            // In the hex receive modes the box holds contiguous hex digits, so the sign is
            // compared in hex form: its six characters become twelve digits. Unlike CW, there is
            // no allowance for a missing first character.
            if (PACKET_BOX.Text.EndsWith(CALL_SIGN_HEX))
            {
                HISTORY_BOX.AppendText(PACKET_BOX.Text.Substring(0, PACKET_BOX.Text.Length - CALL_SIGN_HEX.Length));
                if (PACKET_BOX.Text.Length != CALL_SIGN_HEX.Length)
                {
                    HISTORY_BOX.AppendText("\r\n");
                    RCV_PACKET++;
                    PACKET_NUM.Text =RCV_PACKET.ToString();
                }
                HISTORY_BOX.ScrollToEnd();
                // As in CW mode, the sign stays behind as the start of the next packet.
                PACKET_BOX.Text = PACKET_BOX.Text.Substring(PACKET_BOX.Text.Length - CALL_SIGN_HEX.Length);
            }
        }

        //送信処理（TNCへのコマンド送信）
        public void SerialCmdSend(string data)
        {
            // Nothing is sent, and no message appears, while the port is closed or the data is
            // empty.
            if (serial.IsOpen)
            {
                if (string.IsNullOrEmpty(data))
                {
                    return;
                }

                try
                {
                    if (SEND_MODE == 1)
                    {
                        byte[] transfer_data;
                        // Halving with integer division drops an odd trailing character. For
                        // example, "030303\r" from TNC_Send has seven characters and yields three
                        // 0x03 bytes, without the carriage return.
                        transfer_data = new byte[(data.Length / 2)];

                        int k = 0;

                        for (int i = 0; i < data.Length / 2; i++)
                        {
                            // A pair that is not hex throws FormatException, which the catch below
                            // handles.
                            transfer_data[i] = Convert.ToByte(data.Substring(k, 2), 16);
                            k = k + 2;
                        }

                        foreach (byte charData in transfer_data)
                        {
                            byte[] dat = new byte[] { charData };
                            // Bytes are written one at a time with a 1 ms pause after each. Each
                            // Write is bounded by the 50 ms WriteTimeout set in Window_Loaded, and
                            // a timeout lands in the catch.
                            serial.Write(dat, 0, 1);
                            Thread.Sleep(1);
                        }
                    }
                    else
                    {
                        byte[] sendBuffer;
                        sendBuffer = System.Text.Encoding.ASCII.GetBytes(data);

                        foreach (byte charData in sendBuffer)
                        {
                            byte[] dat = new byte[] { charData };
                            serial.Write(dat, 0, 1);
                            Thread.Sleep(1);
                        }
                    }
                }
                catch (Exception)
                {
                    // The failure is shown in the packet stream itself, so the "Error" text also
                    // goes into LOG_TEXT.
                    SERIAL_RECEIVE("\r\nError\r\n");
                }
            }
        }

        //受信処理（シリアルポートからの受信）
        private void Recieve(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the SerialPort event thread rather than the UI thread, so controls are
            // reached only through the Dispatcher call below.
            try
            {
                if (RCV_MODE == 0)
                    recieved_data = serial.ReadExisting();
                else
                {

                    // Hex mode reads whatever is buffered now. Bytes 0x41 and 0x0D become "41 0D
                    // ", and the trailing space keeps the next chunk separate.
                    byte[] buf = new byte[serial.BytesToRead];
                    serial.Read(buf, 0, buf.GetLength(0));

                    recieved_data = BitConverter.ToString(buf).Replace("-", " ") + " ";
                }
                // BeginInvoke queues SERIAL_RECEIVE on the UI thread at Send priority and returns
                // without waiting. The string is passed as an argument, so a later overwrite of
                // recieved_data does not change a call already queued.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new
                UpdateUiTextDelegate(SERIAL_RECEIVE), recieved_data);
            }
            catch { MessageBox.Show("\r\nSerial Receive Error\r\n"); }
        }

        //シリアルポート開放・閉鎖
        private void Button_CONNECT(object sender, RoutedEventArgs e)
        {
            // The button caption doubles as the connection state: "CONNECT" means the port is
            // closed.
            if (CONNECT.Content.ToString() == "CONNECT")
            {
                try
                {
                    // If the port is already open while the caption reads CONNECT, it is closed
                    // and the UI is reset to Ready.
                    if (serial.IsOpen)
                    {
                        MessageBox.Show("The COM Ports is already open.", "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
                        serial.Close();
                        CONNECT.Content = "CONNECT";
                        Status.Content = "Ready";
                    }
                    else
                    {
                        XmlDocument xmld = new XmlDocument();
                        // A missing or unreadable setup file is regenerated with defaults and
                        // loaded again; a second failure reaches the outer catch.
                        try { xmld.Load("Setup_DL.xml"); }
                        catch { Initialize_SetupFile(); xmld.Load("Setup_DL.xml"); };
                        XmlNodeList com = xmld.SelectNodes("Setup_Data/COM");
                        // Each loop keeps the value of the last matching node. When no node
                        // matches, the property keeps the value set in Window_Loaded.
                        foreach (XmlNode node in com) { serial.PortName = node.InnerText; }
                        XmlNodeList baud = xmld.SelectNodes("Setup_Data/BaudRate/Baud");
                        foreach (XmlNode node in baud) { serial.BaudRate = Convert.ToInt32(node.InnerText); }
                        XmlNodeList databits = xmld.SelectNodes("Setup_Data/DataBits/SavedDataBits");
                        foreach (XmlNode node in databits) { serial.DataBits = Convert.ToInt16(node.InnerText); }
                        XmlNodeList parity = xmld.SelectNodes("Setup_Data/Parity/SavedParity");
                        foreach (XmlNode node in parity)
                        {
                            // Unrecognised text falls back to None here, to One for stop bits and
                            // to RequestToSend for flow control; RequestToSend is the
                            // Window_Loaded default.
                            if (node.InnerText == "none") serial.Parity = Parity.None;
                            else if (node.InnerText == "odd") serial.Parity = Parity.Odd;
                            else if (node.InnerText == "even") serial.Parity = Parity.Even;
                            else if (node.InnerText == "mark") serial.Parity = Parity.Mark;
                            else if (node.InnerText == "space") serial.Parity = Parity.Space;
                            else serial.Parity = Parity.None;
                        }
                        XmlNodeList stopbits = xmld.SelectNodes("Setup_Data/StopBits/SavedStopBits");
                        foreach (XmlNode node in stopbits)
                        {
                            if (node.InnerText == "none") serial.StopBits = StopBits.None;
                            else if (node.InnerText == "1") serial.StopBits = StopBits.One;
                            else if (node.InnerText == "1.5") serial.StopBits = StopBits.OnePointFive;
                            else if (node.InnerText == "2") serial.StopBits = StopBits.Two;
                            else serial.StopBits = StopBits.One;
                        }
                        XmlNodeList flow = xmld.SelectNodes("Setup_Data/Flow/SavedFlow");
                        foreach (XmlNode node in flow)
                        {
                            if (node.InnerText == "none") serial.Handshake = Handshake.None;
                            else if (node.InnerText == "Xon/Xoff") serial.Handshake = Handshake.XOnXOff;
                            else if (node.InnerText == "hardware") serial.Handshake = Handshake.RequestToSend;
                            else if (node.InnerText == "Xon/Xoff + hardware") serial.Handshake = Handshake.RequestToSendXOnXOff;
                            else serial.Handshake = Handshake.RequestToSend;
                        }
                        // TNC_Send must come after Open, because SerialCmdSend sends nothing on a
                        // closed port.
                        serial.Open();
                        TNC_Send();
                        RCV_PACKET = 0;
                        PACKET_NUM.Text = "0";
                        CONNECT.Content = "DISCONNECT";
                        Status.Content = " Connecting";
                        // While connected, the mode radios and File_Head are locked, so the
                        // receive mode stays in line with the commands sent to the TNC.
                        // TNC_SETTING is usable only while connected.
                        Radio_CW.IsEnabled = false;
                        Radio_AFSK.IsEnabled = false;
                        Radio_GMSK.IsEnabled = false;
                        File_Head.IsEnabled = false;
                        TNC_SETTING.IsEnabled = true;

                    }
                }
                catch (Exception)
                {
                    // Any failure while loading settings or opening the port closes the port and
                    // returns the UI to its disconnected state.
                    MessageBox.Show("This software can not open COM Ports.", "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
                    serial.Close();
                    CONNECT.Content = "CONNECT";
                    Status.Content = "Ready";
                }
            }
            else
            {
                // The port is closed before the save prompt, and the user may decline it, leaving
                // LOG_TEXT set. Whatever remains in PACKET_BOX is moved to history as a final
                // line.
                serial.Close();
                CONNECT.Content = "CONNECT";
                Status.Content = "Ready";
                Downlink_Data_SAVE();
                HISTORY_BOX.AppendText(PACKET_BOX.Text + "\r\n");
                PACKET_BOX.Clear();
                Radio_CW.IsEnabled = true;
                Radio_AFSK.IsEnabled = true;
                Radio_GMSK.IsEnabled = true;
                File_Head.IsEnabled = true;
                TNC_SETTING.IsEnabled = false;
            }
        }

        //TNC設定ボタン押下時、TNCの接続を初期化します
        private void Button_TNC_SETTING(object sender, RoutedEventArgs e)
        {
            TNC_Send();
        }

        private void TNC_Send()
        {
            // Three raw 0x03 bytes go out in hex mode. SEND_MODE then returns to 0 so the
            // following commands go as ASCII text, each ending in a carriage return, and it stays
            // 0 afterwards.
            SEND_MODE = 1;
            SerialCmdSend("030303\r");
            SEND_MODE = 0;
            SerialCmdSend("03\r");
            // The final else covers the GMSK radio and any state where neither CW nor AFSK is
            // checked.
            if (Radio_CW.IsChecked == true)
            {
                SerialCmdSend("mode cwe\r");
                SerialCmdSend("radio 1\r");
                SerialCmdSend("k\r");
            }
            else if (Radio_AFSK.IsChecked == true)
            {
                SerialCmdSend("mode 1200\r");
                SerialCmdSend("radio 1\r");
                SerialCmdSend("lf off\r");
                SerialCmdSend("cr off\r");
                SerialCmdSend("au off\r");
            }
            else
            {
                SerialCmdSend("mode gmsk\r");
                SerialCmdSend("radio 2\r");
                SerialCmdSend("lf off\r");
                SerialCmdSend("cr off\r");
                SerialCmdSend("au off\r");
            }
        }

        //CLEAR押下時受信内容を破棄します
        private void Button_CLEAR(object sender, RoutedEventArgs e)
        {
            // Clears only the displays. LOG_TEXT and RCV_PACKET are untouched, so the next save
            // still writes everything received.
            PACKET_BOX.Clear();
            HISTORY_BOX.Clear();
        }

        //セットアップ画面の起動
        private void Button_Setup(object sender, RoutedEventArgs e)
        {
            // Making this window the owner keeps the setup window above it.
            Window_Setup_D.Owner = this;
            this.IsEnabled = false;
            do
            {
                Window_Setup_D.Show();
            }while (reset == 1);
            this.IsEnabled = true;
        }

        //アプリ終了ボタンの押下時の動作
        private void Button_Exit(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Are you sure you want to exit the application?","Message", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, MessageBoxResult.Cancel);
            if (result == MessageBoxResult.OK)
            {
                System.Environment.Exit(0);
            }
        }

        //Copyrightメニュー押下時の動作
        private void Button_CR(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Copyright(C)2018 Sample Team.","License Infomation",MessageBoxButton.OK,MessageBoxImage.Exclamation);
        }

        //偏波面コンボボックスの選択処理
        private void COMBO_POL_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared box gives -1, which FolderName maps to 3.
            Pol_I = COMBO_POL.SelectedIndex;
            FolderName();
        }

        //変調形式コンボボックスの選択処理
        private void COMBO_MOD_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Becomes -1 when Radio_CW_Checked clears the modulation box.
            Mod_I = COMBO_MOD.SelectedIndex;
            FolderName();
        }
        
        //データコンテンツ選択コンボボックスの選択処理
        private void COMBO_DataCon_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Detail1 is rebuilt for each content type, and in each case its first item is a
            // prompt, which Downlink_Data_SAVE rejects while selected.
            DataCon_I = COMBO_DataCon.SelectedIndex;
            if (DataCon_I == 0)
            {
                COMBO_DataCon_Detail1.Items.Clear();
                COMBO_DataCon_Detail1.SelectedIndex = 0;
                COMBO_DataCon_Detail1.Items.Add("データブロック数を選んでください");
                COMBO_DataCon_Detail1.Items.Add("1");
                COMBO_DataCon_Detail1.Items.Add("2");
                COMBO_DataCon_Detail1.Items.Add("3");
                // HK data has no size choice, so Detail2 is disabled and set to -1. The
                // DataCon_D2_I check in Downlink_Data_SAVE then passes, and Header_Info leaves out
                // the size line.
                COMBO_DataCon_Detail2.IsEnabled = false;
                COMBO_DataCon_Detail2.SelectedIndex = -1;
            }
            else if (DataCon_I == 1)
            {
                COMBO_DataCon_Detail1.Items.Clear();
                COMBO_DataCon_Detail1.SelectedIndex = 0;
                COMBO_DataCon_Detail1.Items.Add("画像形式を選んでください");
                COMBO_DataCon_Detail1.Items.Add("ROM Status");
                COMBO_DataCon_Detail1.Items.Add("JPEG, QVGA");
                COMBO_DataCon_Detail1.Items.Add("JPEG, VGA");
                COMBO_DataCon_Detail1.Items.Add("JPEG, SVGA");
                COMBO_DataCon_Detail1.Items.Add("JPEG, HD");
                COMBO_DataCon_Detail1.Items.Add("JPEG, FHD");
                COMBO_DataCon_Detail1.Items.Add("JPEG, max(2592*1944)");
                COMBO_DataCon_Detail1.Items.Add("RGB565, QVGA");
                COMBO_DataCon_Detail1.Items.Add("RGB565, VGA");
                COMBO_DataCon_Detail1.Items.Add("RGB565, SVGA");
            }
            else if (DataCon_I == 2)
            {
                COMBO_DataCon_Detail1.Items.Clear();
                COMBO_DataCon_Detail1.SelectedIndex = 0;
                COMBO_DataCon_Detail1.Items.Add("測定間隔を選んでください");
                COMBO_DataCon_Detail1.Items.Add("10s");
                COMBO_DataCon_Detail1.Items.Add("60s");
                COMBO_DataCon_Detail2.IsEnabled = true;
                COMBO_DataCon_Detail2.SelectedIndex = 0;
            }
        }

        //データコンテンツ詳細１選択コンボボックスの選択処理
        private void COMBO_DataCon_Detail1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // For CAM, only "ROM Status" (index 1) disables the size box. Any other entry,
            // including the prompt, enables it and selects its first item.
            DataCon_D1_I = COMBO_DataCon_Detail1.SelectedIndex;
            if (DataCon_I == 1 )
            {
                if (DataCon_D1_I == 1)
                {
                    COMBO_DataCon_Detail2.IsEnabled = false;
                    COMBO_DataCon_Detail2.SelectedIndex = -1;
                }
                else
                {
                    COMBO_DataCon_Detail2.IsEnabled = true;
                    COMBO_DataCon_Detail2.SelectedIndex = 0;
                }
            }
            FolderName();
        }

        //データコンテンツ詳細２選択コンボボックスの選択処理
        private void COMBO_DataCon_Detail2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataCon_D2_I = COMBO_DataCon_Detail2.SelectedIndex;
            FolderName();
        }

        //フォルダ名の生成(保存データ名)
        private void FolderName()
        {
            // -1 from a cleared polarization box is treated as 3, giving "---_".
            if (Pol_I == -1) Pol_I = 3;
            // The timestamp is taken at every call, so the name produced by the call made during a
            // save carries the time of that save.
            FileName = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss(JST)_") + Pol[Pol_I];

            // CW names end in "CW.txt" with no modulation or content part. Other modes add
            // Mod[Mod_I], a content tag and ".txt". Example: Pol_I 0, Mod_I 0, DataCon_I 0 and
            // DataCon_D1_I 2 give the timestamp followed by "Hor_FM(A)_HK2.txt".
            if (Radio_CW.IsChecked == true)FileName += "CW.txt";
            else
            {
                if (DataCon_I == 0)
                {
                    if (DataCon_D1_I == 1) DataCon = "HK1";
                    else if (DataCon_D1_I == 2) DataCon = "HK2";
                    else if (DataCon_D1_I == 3) DataCon = "HK3";
                    else DataCon = "HK---";
                }
                else if (DataCon_I == 1)
                {
                    if (DataCon_D1_I == 1) DataCon = "CAM(ROM_Status)";
                    else
                    {
                        if (DataCon_D1_I == 0) DataCon = "CAM(---";
                        else if (DataCon_D1_I == 8 || DataCon_D1_I == 9 || DataCon_D1_I == 10) DataCon = "CAM(RGB";
                        else DataCon = "CAM(JPEG";
                        // Size index 1 is the only one given a value; any other index yields
                        // ",---)".
                        if (DataCon_D2_I == 1) DataCon += ",163byte)";
                        else DataCon += ",---)";
                    }

                }
                else if (DataCon_I == 2)
                {
                    if (DataCon_D1_I == 1)
                        DataCon = "FI(10s";
                    else if (DataCon_D1_I == 2)
                        DataCon = "FI(60s";
                    else DataCon = "FI(---";
                    if (DataCon_D2_I == 1)
                        DataCon += ",163byte)";
                    else DataCon += ",---)";
                }
                else
                {
                    // With no content type selected, DataCon is null and adds nothing to the name.
                    DataCon = null;
                }
                FileName = FileName + Mod[Mod_I] + DataCon + ".txt";
            }
            
            Log_Path.Text = FileName;
        }

        //ヘッダー情報の生成
        private void Header_Info()
        {
            // Pol_I 3 matches none of these cases and leaves pol unchanged; both save paths reject
            // Pol_I 3 before calling this method.
            if (Pol_I == 0) pol = "Horizontal Polarization";
            else if (Pol_I == 1) pol = "Vertical Polarization";
            else if (Pol_I == 2) pol = "Circularly Polarization";
            if (COMBO_SUN.SelectedIndex == 0) sun = "Sunshine";
            else if (COMBO_SUN.SelectedIndex == 1) sun = "Shade";
            if (DataCon_I == 0)
                datacon = "HK data";
            else if (DataCon_I == 1)
                datacon = "CAM";
            else if (DataCon_I == 2)
                datacon = "Field Intensity(FI)";
            // The header is rebuilt from scratch on each call, using the current text of the form
            // controls.
            header = null;
            datetime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss (JST)");
            header = "Date and Time : " + datetime + Environment.NewLine
                + "AOS : " + AOS.Text + Environment.NewLine
                + "LOS : " + LOS.Text + Environment.NewLine
                + "MAX Angle of Attack : " + AoA.Text + " [deg.]" + Environment.NewLine
                + "Azimuth(AOS) : " + Azi_AOS.Text + " [deg.]" + Environment.NewLine
                + "Azimuth(LOS) : " + Azi_LOS.Text + " [deg.]" + Environment.NewLine
                + "Temperature : " + TEMP.Text + " [deg.]" + Environment.NewLine
                + "Atmospheric Pressure : " + PRESSURE.Text + " [hPa]" + Environment.NewLine
                + "Weather : " + WEATHER.Text + Environment.NewLine
                + "In the Sunshine or Shade : " + sun + Environment.NewLine
                + "TLE : " + TLE.Text + Environment.NewLine
                + "Plane of Polarization : " + pol + Environment.NewLine
                + "S meter : "+ S_meter.Text + Environment.NewLine + Environment.NewLine;
            // CW headers carry the bus and battery fields. Other modes carry the packet count,
            // modulation and content details instead.
            if (Radio_CW.IsChecked == true)
            {
                header = header
                    + "Bus Voltage : " + BUS_VOLT.Text + " [V]" + Environment.NewLine 
                    + "Bus Current : " + BUS_CURR.Text + " [A]" + Environment.NewLine 
                    + "Battery Temperature1 : " + BATTERY_TEMP1.Text + " [deg.]" + Environment.NewLine 
                    + "Battery Temperature2 : " + BATTERY_TEMP2.Text + " [deg.]" + Environment.NewLine;
            }
            else
            {
                header = header
                + "Recieved Packet Number : " + PACKET_NUM.Text + Environment.NewLine
                + "Modulation Method : " + COMBO_MOD.Text + Environment.NewLine
                + "Data Contents : " + datacon + Environment.NewLine;
                if (DataCon_I == 0)
                {
                    header += "Datablock Number : " + COMBO_DataCon_Detail1.Text + Environment.NewLine;
                }
                else if (DataCon_I == 1)
                {
                    header += "Image Format : " + COMBO_DataCon_Detail1.Text + Environment.NewLine;
                }
                else if (DataCon_I == 2)
                {
                    header += "Measurement Interval : " + COMBO_DataCon_Detail1.Text + Environment.NewLine;
                }
                // The size line appears only when Detail2 is enabled, matching the cases where
                // FolderName uses DataCon_D2_I.
                if (COMBO_DataCon_Detail2.IsEnabled)
                { 
                    header += "Information Data Size : " + COMBO_DataCon_Detail2.Text + Environment.NewLine;
                }
            }
            header += Environment.NewLine;
        }
        
        //ログファイルの保存
        private void AUTO_LOG_SAVE(string text)
        {
            // With no file name yet, nothing is written and no error is raised.
            if (FileName != null)
            {
                string path = "";
                XmlDocument xmld = new XmlDocument();
                try { xmld.Load("Setup_DL.xml"); }
                catch { Initialize_SetupFile(); xmld.Load("Setup_DL.xml"); };
                XmlNodeList dir = xmld.SelectNodes("Setup_Data/FolderPath");
                // If more than one FolderPath exists, the last one wins.
                foreach (XmlNode node in dir) { path = node.InnerText; }
                path = path + "\\" + FileName;
                StreamWriter logWithSw;
                try
                {
                    // Opens in append mode, so repeated saves to the same name add to the file.
                    // ASCII encoding turns characters outside ASCII into '?'.
                    logWithSw = new StreamWriter(path, true, Encoding.ASCII);
                }
                catch
                {
                    // If the file cannot be opened in the configured folder, the current directory
                    // is used instead; a failure there propagates to the caller.
                    path = Directory.GetCurrentDirectory() + "\\" + FileName; ;
                    logWithSw = new StreamWriter(path, true, Encoding.ASCII);
                }
                logWithSw.Write(text);
                // Close flushes the written text to disk.
                logWithSw.Close();
            }
        }

        //ダウンリンクデータ保存処理
        private void Downlink_Data_SAVE()
        {
            // If the user declines, nothing is saved and LOG_TEXT is kept, so closing the window
            // stays blocked.
            if (MessageBox.Show("ファイル名及びヘッダー情報は正しく入力されていますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                if (Radio_CW.IsChecked == true)
                {
                    // CW saves need only a polarization choice.
                    if(Pol_I == 3)
                    {
                        MessageBox.Show("ファイル名に必要な情報が抜けています", "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        if(LOG_TEXT != null)
                        {
                            // Starts a new line before each call sign so that each packet begins
                            // its own line in the file, then collapses double spaces.
                            LOG_TEXT = LOG_TEXT.Replace(CALL_SIGN, Environment.NewLine + CALL_SIGN);
                            LOG_TEXT = LOG_TEXT.Replace("  ", " ");
                        }
                        FolderName();
                        Header_Info();
                        AUTO_LOG_SAVE(header + LOG_TEXT);
                        LOG_TEXT = null;
                        RCV_PACKET = 0;
                        PACKET_NUM.Text = "0";
                    }
                }
                else if (Pol_I == 3 || Mod_I == -1 || DataCon_I == -1 || DataCon_D1_I == 0 || DataCon_D2_I == 0)
                {
                    MessageBox.Show("ファイル名に必要な情報が抜けています", "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    if (LOG_TEXT != null)
                    {
                        // LOG_TEXT holds the spaced hex from Recieve, so the split marker is
                        // written with spaces between byte pairs, unlike the unspaced
                        // CALL_SIGN_HEX.
                        LOG_TEXT = LOG_TEXT.Replace("4A 53 31 59 41 56 ", Environment.NewLine + "4A 53 31 59 41 56 ");
                        LOG_TEXT = LOG_TEXT.Replace("  ", " ");
                    }
                    FolderName();
                    Header_Info();
                    AUTO_LOG_SAVE(header + LOG_TEXT);
                    // Clearing the log lets Window_Closing allow exit, and the packet count
                    // restarts for the next session.
                    LOG_TEXT = null;
                    RCV_PACKET = 0;
                    PACKET_NUM.Text = "0";
                }
            }
        }

        private void Button_SAVE(object sender, RoutedEventArgs e)
        {
            Downlink_Data_SAVE();
        }
        private void Initialize_SetupFile()
        {
            // The file is written in the current directory, which is where the relative
            // "Setup_DL.xml" used by the loaders resolves.
            string Dir_Path = Directory.GetCurrentDirectory();
            string fileName = Path.Combine(Dir_Path, "Setup_DL.xml");
            // In each group the first child (Baud, SavedDataBits, SavedParity, SavedStopBits,
            // SavedFlow) holds the current choice read by Button_CONNECT and Setup_Read. The
            // sibling elements list the available options.
            XElement xelem = new XElement("Setup_Data",
                new XElement("COM", "COM11"),
                new XElement("BaudRate",
                    new XElement("Baud", "9600"),
                    new XElement("Rate", "9600"),
                    new XElement("Rate", "19200"),
                    new XElement("Rate", "38400")
                    ),
                new XElement("DataBits",
                    new XElement("SavedDataBits", "8"),
                    new XElement("DataBits", "7"),
                    new XElement("DataBits", "8")
                    ),
                new XElement("Parity",
                    new XElement("SavedParity", "none"),
                    new XElement("Parity", "none"),
                    new XElement("Parity", "odd"),
                    new XElement("Parity", "even"),
                    new XElement("Parity", "mark"),
                    new XElement("Parity", "space")
                    ),
                new XElement("StopBits",
                    new XElement("SavedStopBits", "1"),
                    new XElement("StopBits", "none"),
                    new XElement("StopBits", "1"),
                    new XElement("StopBits", "1.5"),
                    new XElement("StopBits", "2")
                    ),
                new XElement("Flow",
                    new XElement("SavedFlow", "hardware"),
                    new XElement("Flow", "Xon/Xoff"),
                    new XElement("Flow", "hardware"),
                    new XElement("Flow", "Xon/Xoff + hardware"),
                    new XElement("Flow", "none")
                    ),
                new XElement("FolderPath", Dir_Path)
            );
            xelem.Save(fileName);
        }

        //ステータスバー時刻表示用
        private void GET_TIME(object sender, EventArgs e)
        {
            // Called every second by dispatcherTimer.
            UTC.Text = "UTC : " + DateTime.UtcNow.ToString();
        }

        private void HEX_VOLT_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Left-pads to four hex digits, and Convert.ToInt16 with base 16 reads them as a
                // 16-bit two's-complement value. "0FA0" gives 4000, shown as "4.000"; "8000" gives
                // -32768, shown as "-32.768"; empty text gives "0.000". More than four characters
                // makes the pad count negative and throws, which shows "Error", as does a non-hex
                // character.
                string zero = new string('0', 4 - HEX_VOLT.Text.Length);
                double i = 0.001 * Convert.ToInt16(zero + HEX_VOLT.Text, 16);
                EX_VOLT.Text = i.ToString("F3");
            }
            catch { EX_VOLT.Text = "Error"; }
        }

        private void HEX_CURR_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string zero = new string('0', 4 - HEX_CURR.Text.Length);
                // Same padding and scale as the voltage conversion: "0FA0" becomes "4.000".
                double i = 0.001 * Convert.ToInt16(zero + HEX_CURR.Text, 16);
                EX_CURR.Text = i.ToString("F3");
            }
            catch { EX_CURR.Text = "Error"; }
        }

        private void HEX_TEMP_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string zero = new string('0', 4 - HEX_TEMP.Text.Length);
                // Scaled by 0.01 instead of 0.001, so "0FA0" gives 40, shown as "40.000".
                double i = 0.01 * Convert.ToInt16(zero + HEX_TEMP.Text, 16);
                EX_TEMP.Text = i.ToString("F3");
            }
            catch { EX_TEMP.Text = "Error"; }
        }

        //アプリケーション終了処理
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled while log text is unsaved, including text echoed from the send
            // buttons.
            if(LOG_TEXT != null)
            {
                MessageBox.Show("Log was not saved.", "Error Message", MessageBoxButton.OK, MessageBoxImage.Hand);
                e.Cancel = true;
            }
            else
            {
                // Exit ends the whole process.
                System.Environment.Exit(0);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {         
            // These are defaults only; Button_CONNECT replaces them with the values from
            // Setup_DL.xml.
            serial.Handshake = Handshake.RequestToSend;
            serial.Parity = Parity.None;
            serial.DataBits = 8;
            serial.StopBits = StopBits.One;
            serial.ReadTimeout = 200;
            serial.WriteTimeout = 50;
            // The receive handler is registered once here, for every later open of the port.
            serial.DataReceived += new SerialDataReceivedEventHandler(Recieve);
            CONNECT.Content = "CONNECT";   
            // Checking Radio_CW also runs Radio_CW_Checked, which selects ASCII receive and clears
            // the modulation box.
            Radio_CW.IsChecked = true;
            RCV_ASCII.IsChecked = true;
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Tick += new EventHandler(GET_TIME);
            dispatcherTimer.Start();
            Log_Path.Text = "No Data";
            Status.Content = " Ready";
            // CALL_SIGN_HEX must exist before FM_RECEIVE runs. It is unspaced hex to match the
            // space-stripped text in PACKET_BOX.
            CALL_SIGN_BYTE = Encoding.UTF8.GetBytes(CALL_SIGN);
            CALL_SIGN_HEX = BitConverter.ToString(CALL_SIGN_BYTE).Replace("-", "");
            TNC_SETTING.IsEnabled = false;

            // Setup_Read creates Setup_DL.xml with defaults if it cannot load it.
            Setup_Read();
        }

        private void SAVE_SETUP()
        {
            // Overwrites the file with the same layout as Initialize_SetupFile, putting the
            // SAVED_* values in the current-choice elements.
            string Dir_Path = Directory.GetCurrentDirectory();
            string fileName = Path.Combine(Dir_Path, "Setup_DL.xml");
            XElement xelem = new XElement("Setup_Data",
                new XElement("COM", SAVED_COM),
                new XElement("BaudRate",
                    new XElement("Baud", SAVED_RATE),
                    new XElement("Rate", "9600"),
                    new XElement("Rate", "19200"),
                    new XElement("Rate", "38400")
                    ),
                new XElement("DataBits",
                    new XElement("SavedDataBits",SAVED_DATABITS ),
                    new XElement("DataBits", "7"),
                    new XElement("DataBits", "8")
                    ),
                new XElement("Parity",
                    new XElement("SavedParity", SAVED_PARITY),
                    new XElement("Parity", "none"),
                    new XElement("Parity", "odd"),
                    new XElement("Parity", "even"),
                    new XElement("Parity", "mark"),
                    new XElement("Parity", "space")
                    ),
                new XElement("StopBits",
                    new XElement("SavedStopBits", SAVED_STOPBITS),
                    new XElement("StopBits", "none"),
                    new XElement("StopBits", "1"),
                    new XElement("StopBits", "1.5"),
                    new XElement("StopBits", "2")
                    ),
                new XElement("Flow",
                    new XElement("SavedFlow", SAVED_FLOW),
                    new XElement("Flow", "Xon/Xoff"),
                    new XElement("Flow", "hardware"),
                    new XElement("Flow", "Xon/Xoff + hardware"),
                    new XElement("Flow", "none")
                    ),
                new XElement("FolderPath", SAVED_DIRECTORY)
            );
            xelem.Save(fileName);
        }

        private void Setup_Read()
        {
            XmlDocument xmld = new XmlDocument();
            try { xmld.Load("Setup_DL.xml"); }
            catch { Initialize_SetupFile(); xmld.Load("Setup_DL.xml"); };
            // Each loop keeps the last matching node, and a field is left as it was when no node
            // matches.
            XmlNodeList com = xmld.SelectNodes("Setup_Data/COM");
            foreach (XmlNode node in com) SAVED_COM = node.InnerText;
            XmlNodeList baud = xmld.SelectNodes("Setup_Data/BaudRate/Baud");
            foreach (XmlNode node in baud) SAVED_RATE = node.InnerText;
            XmlNodeList dir = xmld.SelectNodes("Setup_Data/FolderPath");
            foreach (XmlNode node in dir) SAVED_DIRECTORY = node.InnerText;
            XmlNodeList databits = xmld.SelectNodes("Setup_Data/DataBits/SavedDataBits");
            foreach (XmlNode node in databits) SAVED_DATABITS = node.InnerText;
            XmlNodeList parity = xmld.SelectNodes("Setup_Data/Parity/SavedParity");
            foreach (XmlNode node in parity) SAVED_PARITY = node.InnerText;
            XmlNodeList stopbits = xmld.SelectNodes("Setup_Data/StopBits/SavedStopBits");
            foreach (XmlNode node in stopbits) SAVED_STOPBITS = node.InnerText;
            XmlNodeList flow = xmld.SelectNodes("Setup_Data/Flow/SavedFlow");
            foreach (XmlNode node in flow) SAVED_FLOW = node.InnerText;
        }


        private void Button_ASCII_SEND(object sender, RoutedEventArgs e)
        {
            // Sends the text as ASCII with a carriage return added. It also echoes the text
            // through SERIAL_RECEIVE, so it shows in PACKET_BOX and goes into LOG_TEXT.
            if(SEND_BOX.Text != "")
            {
                string dat = SEND_BOX.Text;
                SEND_MODE = 0;
                SerialCmdSend(dat + "\r");
                SERIAL_RECEIVE(dat);
                SEND_BOX.Clear();
            }
        }

        private void Button_HEX_SEND(object sender, RoutedEventArgs e)
        {
            // Sends the typed hex digits as bytes with no carriage return added. The echo is the
            // hex text as typed.
            if (SEND_BOX.Text != "")
            {
                SEND_MODE = 1;
                SerialCmdSend(SEND_BOX.Text);
                SERIAL_RECEIVE(SEND_BOX.Text);
                SEND_BOX.Clear();
            }
        }

        private void RCV_ASCII_Checked(object sender, RoutedEventArgs e)
        {
            RCV_MODE = 0;
        }

        private void RCV_HEX_Checked(object sender, RoutedEventArgs e)
        {
            RCV_MODE = 1;
        }

        private void Radio_CW_Checked(object sender, RoutedEventArgs e)
        {
            // CW receives ASCII and clears the modulation box, so Mod_I becomes -1. AFSK and GMSK
            // switch to hex receive and select modulation 0 or 1, which are "FM(A)_" and "FM(G)_"
            // in Mod.
            RCV_ASCII.IsChecked = true;
            COMBO_MOD.SelectedIndex = -1;
        }

        private void Radio_AFSK_Checked(object sender, RoutedEventArgs e)
        {
            RCV_HEX.IsChecked = true;
            COMBO_MOD.SelectedIndex = 0;
        }

        private void Radio_GMSK_Checked(object sender, RoutedEventArgs e)
        {
            RCV_HEX.IsChecked = true;
            COMBO_MOD.SelectedIndex = 1;
        }
    }
}
