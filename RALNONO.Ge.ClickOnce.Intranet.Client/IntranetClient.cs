namespace RALNONO.Ge.ClickOnce.Intranet.Client {
	#region Using directives.

	using System;
	using System.Diagnostics;
	using System.Windows.Forms;

	using RALNONO.Ge.ClickOnce.Core;
	using RALNONO.Ge.ClickOnce.Core.Properties;

	#endregion Using directives.

	/// <summary>
	/// 	Klasse, welche die Client-Vorbereitungstätigkeiten für das Deployment 
	/// 	per ClickOnce bereitstellt.
	/// </summary>
	/// <remarks>
	/// 	Die Klasse muss per ableiten angepasst und im Anschluss instanziiert 
	/// 	werden.
	/// </remarks>
	public abstract class IntranetClient : BaseClient {
		#region Code.

		#region Template Methods.

		/// <summary>
		/// 	Überprüft, ob alle Systemvoraussetzungen für die Ausführung der 
		/// 	Anwendung erfüllt sind.
		/// </summary>
		/// <returns>
		/// 	Sind alle Voraussetzungen erfüllt, dann wird true; andernfalls 
		/// 	false zurückgegeben.
		/// </returns>
		protected sealed override bool CheckSystemRequirement() {
			// Starts as false so that an exception thrown by the OS check is treated like an
			// unsupported system: the user is still warned and asked, rather than the start being
			// blocked.
			Boolean isOSRequired = false;
			try {
				isOSRequired = this.CheckOSRequirement();
				Trace.WriteLine(Resources.IntranetClient_cs_001);
			}
			catch (Exception ex) {
				Trace.WriteLine(Resources.IntranetClient_cs_002);
				Trace.WriteLine(ex.ToString());
			}

			// Only an unsupported or undetectable OS reaches the prompt; answering Yes falls
			// through and the method still returns true.
			if (!isOSRequired) {
				Trace.WriteLine(Resources.IntranetClient_cs_003);

				String productName = Application.ProductName;

				// The product name fills the placeholder in the resource message and also serves
				// as the dialog caption.
				String message = String.Format(Resources.SystemCheckErrorMessage, productName);
				if (MessageBox.Show(message, productName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No) {
					// Anwender möchte die Anwendung nicht mehr starten
					return false;
				}

				Trace.WriteLine(Resources.IntranetClient_cs_004);
			}

			return true;
		}

		#endregion Template Methods.

		#region Methods.

		/// <summary>
		/// 	Überprüft, ob die ausführende Plattform die geforderte Betriebssystem-
		/// 	Version besitzt.
		/// </summary>
		/// <returns>
		/// 	<c>true</c> wenn Plattform vorhanden ist, andernfalls <c>false</c>.
		/// </returns>
		private Boolean CheckOSRequirement() {
			// Only the listed versions count as supported; any other value, including ones added
			// to OS later, goes to default and returns false.
			switch (Utilities.GetOperatingSystem()) {
				case OS.Windows7:
				case OS.Windows8:
				case OS.Windows2008R2:
				case OS.Windows2012:
				case OS.Windows10:
				case OS.Windows2012R2:
				case OS.Windows2016:
					return true;

				default:
					return false;
			}
		}

		#endregion Methods.

		#endregion Code.
	} // class
} // namespace
