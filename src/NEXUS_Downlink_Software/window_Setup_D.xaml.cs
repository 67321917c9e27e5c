/*
 * Edits the serial-link and output-folder settings kept in Setup_DL.xml in the working directory.
 * When the window loads, Setup_Read fills each combo box from the option elements in the file and
 * selects the entry that matches the saved element. If loading fails, it first writes a default
 * file through Initialise_Setup. SAVE_SETUP rebuilds the whole file from the current control text
 * plus fixed option lists, then closes the window. Closing only hides the window, so the same
 * instance and its fields survive to be shown again.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;

namespace NEXUS_Downlink_Software
{
	public partial class window_Setup_D : Window
	{
		public window_Setup_D()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Position counter shared by every list-filling loop in Setup_Read. Each section resets it
		/// to 0 before adding items, so it always equals the index of the item just added.
		/// </summary>
		int INDEX = 0;

		string SAVED_COM;
		string BRATE;
		string SAVED_RATE;
		string SAVED_DATABITS;
		string DATABITS;
		string SAVED_PARITY;
		string PARITY;
		string SAVED_STOPBITS;
		string STOPBITS;
		string SAVED_FLOW;
		string FLOW;
		/// <summary>
		/// Value read from the PG element. No control on this window shows it, so it is held here
		/// only so that SAVE_SETUP can write it back unchanged.
		/// </summary>
		string PG;

		private void Setup_Read()
		{
			XmlDocument XML = new XmlDocument();

			try
			{
				XML.Load("Setup_DL.xml");
			}
			catch
			{
				// Any load failure, whether a missing file or malformed XML, overwrites the file
				// with defaults and loads again. The relative name resolves against the current
				// directory, which is where Initialise_Setup writes.
				Initialise_Setup();
				XML.Load("Setup_DL.xml");
			}

			//*************** Setup_COM_PORT ***************
			string[] PORTS_AVAILABLE = SerialPort.GetPortNames();
			XmlNodeList node_COM = XML.SelectNodes("Setup_Data/COM");
			// With several COM elements, the last one read wins.
			foreach (XmlNode node in node_COM)
				SAVED_COM = node.InnerText;

			Comm_Port_Names.Items.Clear();
			Comm_Port_Names.SelectedIndex = 0;
			INDEX = 0;
			// Only ports present right now are listed. The selection moves to the saved port only
			// if that port is among them.
			foreach (string item in PORTS_AVAILABLE)
			{
				Comm_Port_Names.Items.Add(item);
				if (item == SAVED_COM)
				{
					Comm_Port_Names.SelectedIndex = INDEX;
				}
				INDEX++;
			}

			//*************** Setup_COM_BAUDRATE ***************
			XmlNodeList B_Node_SAVED = XML.SelectNodes("Setup_Data/BaudRate/Baud");
			XmlNodeList B_Node_NEW = XML.SelectNodes("Setup_Data/BaudRate/Rate");

			Baud_Rates.Items.Clear();
			Baud_Rates.SelectedIndex = 0;
			INDEX = 0;
			// The outer loop runs once per saved element and the inner loop adds every option.
			// With the single Baud element that both writers produce, each rate is added once.
			// Example: saved 19200 against options 9600, 19200 and 38400 selects index 1.
			foreach (XmlNode baud in B_Node_SAVED)
			{
				SAVED_RATE = baud.InnerText;
				foreach (XmlNode brate in B_Node_NEW)
				{
					BRATE = brate.InnerText;
					Baud_Rates.Items.Add(BRATE);
					if (SAVED_RATE == BRATE) Baud_Rates.SelectedIndex = INDEX;
					INDEX++;
				}
			}

			//*************** Setup_COM_FOLDER ***************
			XmlNodeList node_Path = XML.SelectNodes("Setup_Data/FolderPath");
			foreach (XmlNode node in node_Path)
				FolderPath.Text = node.InnerText;

			//*************** Setup_COM_DATA ***************
			XmlNodeList node1_SAVED = XML.SelectNodes("Setup_Data/DataBits/SavedDataBits");
			XmlNodeList node1_NEW = XML.SelectNodes("Setup_Data/DataBits/DataBits");

			COM_DATA.Items.Clear();
			COM_DATA.SelectedIndex = 0;
			INDEX = 0;
			// Same saved-against-options pattern as the baud rates. Matching is an exact string
			// comparison, so if the saved value is not among the options, the loop never selects
			// an item.
			foreach (XmlNode node1 in node1_SAVED)
			{
				SAVED_DATABITS = node1.InnerText;
				foreach (XmlNode node1a in node1_NEW)
				{
					DATABITS = node1a.InnerText;
					COM_DATA.Items.Add(DATABITS);
					if (SAVED_DATABITS == DATABITS) COM_DATA.SelectedIndex = INDEX;
					INDEX++;
				}
			}

			//*************** Setup_COM_PARITY ***************
			XmlNodeList node2_SAVED = XML.SelectNodes("Setup_Data/Parity/SavedParity");
			XmlNodeList node2_NEW = XML.SelectNodes("Setup_Data/Parity/Parity");

			COM_PARITY.Items.Clear();
			COM_PARITY.SelectedIndex = 0;
			INDEX = 0;
			foreach (XmlNode node2 in node2_SAVED)
			{
				SAVED_PARITY = node2.InnerText;
				foreach (XmlNode node2a in node2_NEW)
				{
					PARITY = node2a.InnerText;
					COM_PARITY.Items.Add(PARITY);
					if (SAVED_PARITY == PARITY) COM_PARITY.SelectedIndex = INDEX;
					INDEX++;
				}
			}

			//*************** Setup_COM_STOPBITS ***************
			XmlNodeList node3_SAVED = XML.SelectNodes("Setup_Data/StopBits/SavedStopBits");
			XmlNodeList node3_NEW = XML.SelectNodes("Setup_Data/StopBits/StopBits");

			COM_STOP.Items.Clear();
			COM_STOP.SelectedIndex = 0;
			INDEX = 0;
			foreach (XmlNode node3 in node3_SAVED)
			{
				SAVED_STOPBITS = node3.InnerText;
				foreach (XmlNode node3a in node3_NEW)
				{
					STOPBITS = node3a.InnerText;
					COM_STOP.Items.Add(STOPBITS);
					if (SAVED_STOPBITS == STOPBITS) COM_STOP.SelectedIndex = INDEX;
					INDEX++;
				}
			}

			//*************** Setup_COM_FLOW ***************
			XmlNodeList node4_SAVED = XML.SelectNodes("Setup_Data/Flow/SavedFlow");
			XmlNodeList node4_NEW = XML.SelectNodes("Setup_Data/Flow/Flow");

			COM_FLOW.Items.Clear();
			COM_FLOW.SelectedIndex = 0;
			INDEX = 0;
			foreach (XmlNode node4 in node4_SAVED)
			{
				SAVED_FLOW = node4.InnerText;
				foreach (XmlNode node4a in node4_NEW)
				{
					FLOW = node4a.InnerText;
					COM_FLOW.Items.Add(FLOW);
					if (SAVED_FLOW == FLOW) COM_FLOW.SelectedIndex = INDEX;
					INDEX++;
				}
			}

			// Setup_PG
			XmlNodeList node6 = XML.SelectNodes("Setup_Data/PG");
			// PG keeps the text of the last PG element; if there is none, it keeps its earlier
			// value.
			foreach (XmlNode node1 in node6)
			{
				PG = node1.InnerText;
			}
		}

		// FOLDERのpath取得
		private void GET_PATH(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
			fbd.Description = "保存フォルダを選択してください";

			// Cancelling the dialog keeps the current path text.
			if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				FolderPath.Text = fbd.SelectedPath;
			}
		}

		private void SAVE_SETUP(object sender, RoutedEventArgs e)
		{
			// The option lists are written as constants on every save. Only the selected values
			// and the folder path come from the controls, and PG is copied from what Setup_Read
			// loaded.
			string filePass = Directory.GetCurrentDirectory();
			string writePath = System.IO.Path.Combine(filePass, "Setup_DL.xml");

			// XMLファイルを保存する
			XElement xml = new XElement("Setup_Data",
				new XElement("COM", Comm_Port_Names.Text),
				new XElement("BaudRate",
					new XElement("Baud", Baud_Rates.Text),
					new XElement("Rate", "9600"),
					new XElement("Rate", "19200"),
					new XElement("Rate", "38400")
				),
				new XElement("DataBits",
					new XElement("SavedDataBits", COM_DATA.Text),
					new XElement("DataBits", "7"),
					new XElement("DataBits", "8")
				),
				new XElement("Parity",
					new XElement("SavedParity", COM_PARITY.Text),
					new XElement("Parity", "none"),
					new XElement("Parity", "odd"),
					new XElement("Parity", "even"),
					new XElement("Parity", "mark"),
					new XElement("Parity", "space")
				),
				new XElement("StopBits",
					new XElement("SavedStopBits", COM_STOP.Text),
					new XElement("StopBits", "none"),
					new XElement("StopBits", "1"),
					new XElement("StopBits", "1.5"),
					new XElement("StopBits", "2")
				),
				new XElement("Flow",
					new XElement("SavedFlow", COM_FLOW.Text),
					new XElement("Flow", "Xon/Xoff"),
					new XElement("Flow", "hardware"),
					new XElement("Flow", "Xon/Xoff + hardware"),
					new XElement("Flow", "none")
				),
				new XElement("PG", PG),
				new XElement("FolderPath", FolderPath.Text)
			);

			xml.Save(writePath);
			// Window_Closing intercepts Close, so this hides the window instead of destroying it.
			this.Close();
		}

		// Setup_DLファイル 作成
		private void Initialise_Setup()
		{
			// The default folder path is the current directory, which is also where the settings
			// file itself is written.
			string path = Directory.GetCurrentDirectory();
			string writePath = System.IO.Path.Combine(path, "Setup_DL.xml");

			// XMLファイルを保存する
			XElement xml = new XElement("Setup_Data",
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
				new XElement("PG", "224"),
				new XElement("FolderPath", path)
			);

			xml.Save(writePath);
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Reading here, rather than in the constructor, means the combo boxes and text box
			// exist before they are filled.
			Setup_Read();
			Button_Setup.Content = "Save";
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Cancelling the close keeps this instance alive for reuse. Its fields and controls
			// stay as they were until the next Setup_Read.
			e.Cancel = true;//キャンセルする
			this.Hide();//非表示の状態にする
		}

		private void Button_Initialize_Click(object sender, RoutedEventArgs e)
		{
			// Overwrites the saved file with defaults, then hides the window, refills the controls
			// from the new file and reopens it modally.
			Initialise_Setup();
			Hide();
			Setup_Read();
			ShowDialog();
		}
	}
}
