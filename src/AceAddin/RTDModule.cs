/*
 * Serves Excel real-time data topics through Add-in Express. Seventeen topics, numbered 0 to 16,
 * share "AceFunction" in String01 and differ only in how many wildcard argument slots follow
 * String02. When the server starts, RTDInitialize creates the shared AceFunctions instance. Each
 * topic's Connect handler then registers the topic id, function name and arguments with it,
 * RefreshData polls it by the same id, and Disconnect removes that id. RTDFinalize closes the
 * instance and disposes the module, and the poll interval comes from application settings with a
 * floor of 100.
 */
using System;
using System.Data;
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;
using System.Web;

using AddinExpress.RTD;

using Lanralin.Core;

namespace AceAddin
{
	/// <summary>
	/// Represents the COM server RTD.
	/// Realtime Data ProgID
	/// </summary>	
	[ProgId("Solvelin.AceRTDServer")]
	[Guid("FEB4CE41-6310-48D7-A197-79E0E49B6460")]
	public class RTDModule : ADXRTDServerModule
	{
		/// <summary>
		/// Created on RTDInitialize and closed on RTDFinalize; it is null before initialization,
		/// which is why the disconnect handler checks it. Every topic handler keys it by the
		/// topic's TopicID as a string.
		/// </summary>
		private AceFunctions m_AceFunc;
		/// <summary>
		/// Topic N takes the function name in String02 plus N wildcard argument slots, so the
		/// number in each field name equals the argument count its handlers pass to Connect.
		/// </summary>
		private ADXRTDTopic AceFunction0;
		private ADXRTDTopic AceFunction1;
		private ADXRTDTopic AceFunction2;
		private ADXRTDTopic AceFunction3;
		private ADXRTDTopic AceFunction4;
		private ADXRTDTopic AceFunction5;
		private ADXRTDTopic AceFunction6;
		private ADXRTDTopic AceFunction7;
		private ADXRTDTopic AceFunction10;
		private ADXRTDTopic AceFunction11;
		private ADXRTDTopic AceFunction8;
		private ADXRTDTopic AceFunction9;
		private ADXRTDTopic AceFunction12;
		private ADXRTDTopic AceFunction13;
		private ADXRTDTopic AceFunction14;
		private ADXRTDTopic AceFunction15;
		private ADXRTDTopic AceFunction16;
		/// <summary>
		/// Owns every topic created in InitializeComponent; GetContainer hands it to the base
		/// module.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public RTDModule()
		{
			InitializeComponent();
			// Runs after InitializeComponent so the configured interval replaces the 3000 set
			// there.
			UpdateRTDInterval(AceAddin.Properties.Settings.Default.RtdInterval);
		}

		//The following methods, RTDServerRegister and RTDServerUnregister,
		//both are required by an Add-in Express RTD Server. Note they should be
		//of class scope to be accessible by Microsoft's regasm utility.
		[ComRegisterFunctionAttribute()]
		public static void RTDServerRegister(Type t)
		{
			AddinExpress.RTD.ADXRTDServerModule.ADXRTDServerRegister(t);
		}

		[ComUnregisterFunctionAttribute()]
		public static void RTDServerUnregister(Type t)
		{
			AddinExpress.RTD.ADXRTDServerModule.ADXRTDServerUnregister(t);
		}

		/// <summary>
		/// Gives each topic the same defaults and wires its Connect and RefreshData events to its
		/// numbered wrappers below, while all topics share one Disconnect handler.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.AceFunction1 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction2 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction3 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction4 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction5 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction10 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction0 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction6 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction7 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction8 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction9 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction11 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction12 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction13 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction14 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction15 = new AddinExpress.RTD.ADXRTDTopic(this.components);
			this.AceFunction16 = new AddinExpress.RTD.ADXRTDTopic(this.components);

			this.AceFunction1.CheckOldValue = true;
			this.AceFunction1.DefaultValue = "Loading...";
			this.AceFunction1.String01 = "AceFunction";
			this.AceFunction1.String02 = "*";
			this.AceFunction1.String03 = "*";
			this.AceFunction1.Tag = "";
			this.AceFunction1.UseStoredValue = true;
			this.AceFunction1.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction1_RefreshData);
			this.AceFunction1.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction1.Connect += new System.EventHandler(this.AceFunction1_Connect);

			this.AceFunction2.CheckOldValue = true;
			this.AceFunction2.DefaultValue = "Loading...";
			this.AceFunction2.String01 = "AceFunction";
			this.AceFunction2.String02 = "*";
			this.AceFunction2.String03 = "*";
			this.AceFunction2.String04 = "*";
			this.AceFunction2.Tag = "";
			this.AceFunction2.UseStoredValue = true;
			this.AceFunction2.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction2_RefreshData);
			this.AceFunction2.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction2.Connect += new System.EventHandler(this.AceFunction2_Connect);

			this.AceFunction3.CheckOldValue = true;
			this.AceFunction3.DefaultValue = "Loading...";
			this.AceFunction3.String01 = "AceFunction";
			this.AceFunction3.String02 = "*";
			this.AceFunction3.String03 = "*";
			this.AceFunction3.String04 = "*";
			this.AceFunction3.String05 = "*";
			this.AceFunction3.Tag = "";
			this.AceFunction3.UseStoredValue = true;
			this.AceFunction3.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction3_RefreshData);
			this.AceFunction3.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction3.Connect += new System.EventHandler(this.AceFunction3_Connect);

			this.AceFunction4.CheckOldValue = true;
			this.AceFunction4.DefaultValue = "Loading...";
			this.AceFunction4.String01 = "AceFunction";
			this.AceFunction4.String02 = "*";
			this.AceFunction4.String03 = "*";
			this.AceFunction4.String04 = "*";
			this.AceFunction4.String05 = "*";
			this.AceFunction4.String06 = "*";
			this.AceFunction4.Tag = "";
			this.AceFunction4.UseStoredValue = true;
			this.AceFunction4.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction4_RefreshData);
			this.AceFunction4.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction4.Connect += new System.EventHandler(this.AceFunction4_Connect);

			this.AceFunction5.CheckOldValue = true;
			this.AceFunction5.DefaultValue = "Loading...";
			this.AceFunction5.String01 = "AceFunction";
			this.AceFunction5.String02 = "*";
			this.AceFunction5.String03 = "*";
			this.AceFunction5.String04 = "*";
			this.AceFunction5.String05 = "*";
			this.AceFunction5.String06 = "*";
			this.AceFunction5.String07 = "*";
			this.AceFunction5.Tag = "";
			this.AceFunction5.UseStoredValue = true;
			this.AceFunction5.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction5_RefreshData);
			this.AceFunction5.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction5.Connect += new System.EventHandler(this.AceFunction5_Connect);

			this.AceFunction10.CheckOldValue = true;
			this.AceFunction10.DefaultValue = "Loading...";
			this.AceFunction10.String01 = "AceFunction";
			this.AceFunction10.String02 = "*";
			this.AceFunction10.String03 = "*";
			this.AceFunction10.String04 = "*";
			this.AceFunction10.String05 = "*";
			this.AceFunction10.String06 = "*";
			this.AceFunction10.String07 = "*";
			this.AceFunction10.String08 = "*";
			this.AceFunction10.String09 = "*";
			this.AceFunction10.String10 = "*";
			this.AceFunction10.String11 = "*";
			this.AceFunction10.String12 = "*";
			this.AceFunction10.Tag = "";
			this.AceFunction10.UseStoredValue = true;
			this.AceFunction10.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction10_RefreshData);
			this.AceFunction10.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction10.Connect += new System.EventHandler(this.AceFunction10_Connect);

			this.AceFunction11.CheckOldValue = true;
			this.AceFunction11.DefaultValue = "Loading...";
			this.AceFunction11.String01 = "AceFunction";
			this.AceFunction11.String02 = "*";
			this.AceFunction11.String03 = "*";
			this.AceFunction11.String04 = "*";
			this.AceFunction11.String05 = "*";
			this.AceFunction11.String06 = "*";
			this.AceFunction11.String07 = "*";
			this.AceFunction11.String08 = "*";
			this.AceFunction11.String09 = "*";
			this.AceFunction11.String10 = "*";
			this.AceFunction11.String11 = "*";
			this.AceFunction11.String12 = "*";
			this.AceFunction11.String13 = "*";
			this.AceFunction11.Tag = "";
			this.AceFunction11.UseStoredValue = true;
			this.AceFunction11.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction11_RefreshData);
			this.AceFunction11.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction11.Connect += new System.EventHandler(this.AceFunction11_Connect);

			this.AceFunction12.CheckOldValue = true;
			this.AceFunction12.DefaultValue = "Loading...";
			this.AceFunction12.String01 = "AceFunction";
			this.AceFunction12.String02 = "*";
			this.AceFunction12.String03 = "*";
			this.AceFunction12.String04 = "*";
			this.AceFunction12.String05 = "*";
			this.AceFunction12.String06 = "*";
			this.AceFunction12.String07 = "*";
			this.AceFunction12.String08 = "*";
			this.AceFunction12.String09 = "*";
			this.AceFunction12.String10 = "*";
			this.AceFunction12.String11 = "*";
			this.AceFunction12.String12 = "*";
			this.AceFunction12.String13 = "*";
			this.AceFunction12.String14 = "*";
			this.AceFunction12.Tag = "";
			this.AceFunction12.UseStoredValue = true;
			this.AceFunction12.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction12_RefreshData);
			this.AceFunction12.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction12.Connect += new System.EventHandler(this.AceFunction12_Connect);

			this.AceFunction13.CheckOldValue = true;
			this.AceFunction13.DefaultValue = "Loading...";
			this.AceFunction13.String01 = "AceFunction";
			this.AceFunction13.String02 = "*";
			this.AceFunction13.String03 = "*";
			this.AceFunction13.String04 = "*";
			this.AceFunction13.String05 = "*";
			this.AceFunction13.String06 = "*";
			this.AceFunction13.String07 = "*";
			this.AceFunction13.String08 = "*";
			this.AceFunction13.String09 = "*";
			this.AceFunction13.String10 = "*";
			this.AceFunction13.String11 = "*";
			this.AceFunction13.String12 = "*";
			this.AceFunction13.String13 = "*";
			this.AceFunction13.String14 = "*";
			this.AceFunction13.String15 = "*";
			this.AceFunction13.Tag = "";
			this.AceFunction13.UseStoredValue = true;
			this.AceFunction13.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction13_RefreshData);
			this.AceFunction13.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction13.Connect += new System.EventHandler(this.AceFunction13_Connect);

			this.AceFunction14.CheckOldValue = true;
			this.AceFunction14.DefaultValue = "Loading...";
			this.AceFunction14.String01 = "AceFunction";
			this.AceFunction14.String02 = "*";
			this.AceFunction14.String03 = "*";
			this.AceFunction14.String04 = "*";
			this.AceFunction14.String05 = "*";
			this.AceFunction14.String06 = "*";
			this.AceFunction14.String07 = "*";
			this.AceFunction14.String08 = "*";
			this.AceFunction14.String09 = "*";
			this.AceFunction14.String10 = "*";
			this.AceFunction14.String11 = "*";
			this.AceFunction14.String12 = "*";
			this.AceFunction14.String13 = "*";
			this.AceFunction14.String14 = "*";
			this.AceFunction14.String15 = "*";
			this.AceFunction14.String16 = "*";
			this.AceFunction14.Tag = "";
			this.AceFunction14.UseStoredValue = true;
			this.AceFunction14.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction14_RefreshData);
			this.AceFunction14.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction14.Connect += new System.EventHandler(this.AceFunction14_Connect);

			this.AceFunction15.CheckOldValue = true;
			this.AceFunction15.DefaultValue = "Loading...";
			this.AceFunction15.String01 = "AceFunction";
			this.AceFunction15.String02 = "*";
			this.AceFunction15.String03 = "*";
			this.AceFunction15.String04 = "*";
			this.AceFunction15.String05 = "*";
			this.AceFunction15.String06 = "*";
			this.AceFunction15.String07 = "*";
			this.AceFunction15.String08 = "*";
			this.AceFunction15.String09 = "*";
			this.AceFunction15.String10 = "*";
			this.AceFunction15.String11 = "*";
			this.AceFunction15.String12 = "*";
			this.AceFunction15.String13 = "*";
			this.AceFunction15.String14 = "*";
			this.AceFunction15.String15 = "*";
			this.AceFunction15.String16 = "*";
			this.AceFunction15.String17 = "*";
			this.AceFunction15.Tag = "";
			this.AceFunction15.UseStoredValue = true;
			this.AceFunction15.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction15_RefreshData);
			this.AceFunction15.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction15.Connect += new System.EventHandler(this.AceFunction15_Connect);

			this.AceFunction16.CheckOldValue = true;
			this.AceFunction16.DefaultValue = "Loading...";
			this.AceFunction16.String01 = "AceFunction";
			this.AceFunction16.String02 = "*";
			this.AceFunction16.String03 = "*";
			this.AceFunction16.String04 = "*";
			this.AceFunction16.String05 = "*";
			this.AceFunction16.String06 = "*";
			this.AceFunction16.String07 = "*";
			this.AceFunction16.String08 = "*";
			this.AceFunction16.String09 = "*";
			this.AceFunction16.String10 = "*";
			this.AceFunction16.String11 = "*";
			this.AceFunction16.String12 = "*";
			this.AceFunction16.String13 = "*";
			this.AceFunction16.String14 = "*";
			this.AceFunction16.String15 = "*";
			this.AceFunction16.String16 = "*";
			this.AceFunction16.String17 = "*";
			this.AceFunction16.String18 = "*";
			this.AceFunction16.Tag = "";
			this.AceFunction16.UseStoredValue = true;
			this.AceFunction16.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction16_RefreshData);
			this.AceFunction16.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction16.Connect += new System.EventHandler(this.AceFunction16_Connect);

			this.AceFunction0.CheckOldValue = true;
			this.AceFunction0.DefaultValue = "Loading...";
			this.AceFunction0.String01 = "AceFunction";
			this.AceFunction0.String02 = "*";
			this.AceFunction0.Tag = "";
			this.AceFunction0.UseStoredValue = true;
			this.AceFunction0.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction0_RefreshData);
			this.AceFunction0.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction0.Connect += new System.EventHandler(this.AceFunction0_Connect);

			this.AceFunction6.CheckOldValue = true;
			this.AceFunction6.DefaultValue = "Loading...";
			this.AceFunction6.String01 = "AceFunction";
			this.AceFunction6.String02 = "*";
			this.AceFunction6.String03 = "*";
			this.AceFunction6.String04 = "*";
			this.AceFunction6.String05 = "*";
			this.AceFunction6.String06 = "*";
			this.AceFunction6.String07 = "*";
			this.AceFunction6.String08 = "*";
			this.AceFunction6.Tag = "";
			this.AceFunction6.UseStoredValue = true;
			this.AceFunction6.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction6_RefreshData);
			this.AceFunction6.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction6.Connect += new System.EventHandler(this.AceFunction6_Connect);

			this.AceFunction7.CheckOldValue = true;
			this.AceFunction7.DefaultValue = "Loading...";
			this.AceFunction7.String01 = "AceFunction";
			this.AceFunction7.String02 = "*";
			this.AceFunction7.String03 = "*";
			this.AceFunction7.String04 = "*";
			this.AceFunction7.String05 = "*";
			this.AceFunction7.String06 = "*";
			this.AceFunction7.String07 = "*";
			this.AceFunction7.String08 = "*";
			this.AceFunction7.String09 = "*";
			this.AceFunction7.Tag = "";
			this.AceFunction7.UseStoredValue = true;
			this.AceFunction7.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction7_RefreshData);
			this.AceFunction7.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction7.Connect += new System.EventHandler(this.AceFunction7_Connect);

			this.AceFunction8.CheckOldValue = true;
			this.AceFunction8.DefaultValue = "Loading...";
			this.AceFunction8.String01 = "AceFunction";
			this.AceFunction8.String02 = "*";
			this.AceFunction8.String03 = "*";
			this.AceFunction8.String04 = "*";
			this.AceFunction8.String05 = "*";
			this.AceFunction8.String06 = "*";
			this.AceFunction8.String07 = "*";
			this.AceFunction8.String08 = "*";
			this.AceFunction8.String09 = "*";
			this.AceFunction8.String10 = "*";
			this.AceFunction8.Tag = "";
			this.AceFunction8.UseStoredValue = true;
			this.AceFunction8.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction8_RefreshData);
			this.AceFunction8.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction8.Connect += new System.EventHandler(this.AceFunction8_Connect);

			this.AceFunction9.CheckOldValue = true;
			this.AceFunction9.DefaultValue = "Loading...";
			this.AceFunction9.String01 = "AceFunction";
			this.AceFunction9.String02 = "*";
			this.AceFunction9.String03 = "*";
			this.AceFunction9.String04 = "*";
			this.AceFunction9.String05 = "*";
			this.AceFunction9.String06 = "*";
			this.AceFunction9.String07 = "*";
			this.AceFunction9.String08 = "*";
			this.AceFunction9.String09 = "*";
			this.AceFunction9.String10 = "*";
			this.AceFunction9.String11 = "*";
			this.AceFunction9.Tag = "";
			this.AceFunction9.UseStoredValue = true;
			this.AceFunction9.RefreshData += new AddinExpress.RTD.ADXRefreshData_EventHandler(this.AceFunction9_RefreshData);
			this.AceFunction9.Disconnect += new System.EventHandler(this.AceFunction_Disconnect);
			this.AceFunction9.Connect += new System.EventHandler(this.AceFunction9_Connect);

			this.Interval = 3000;
			this.RTDInitialize += new System.EventHandler(this.RTDServerModule_RTDInitialize);
			this.RTDFinalize += new System.EventHandler(this.RTDServerModule_RTDFinalize);

		}

		/// <summary>
		/// Clamps the refresh interval to at least 100: a setting of 50 becomes 100, while 3000
		/// stays 3000.
		/// </summary>
		public void UpdateRTDInterval(int interval)
		{
			Interval = Math.Max(100, interval);
		}

		/// <summary>
		/// Creates the container if it does not exist yet, so the base module always receives a
		/// non-null container.
		/// </summary>
		public override System.ComponentModel.IContainer GetContainer()
		{
			if (this.components == null)
				this.components = new System.ComponentModel.Container();
			return this.components;
		}

		private void RTDServerModule_RTDInitialize(object sender, System.EventArgs e)
		{
			m_AceFunc = new AceFunctions();
		}

		/// <summary>
		/// Ends the lifetime begun in RTDInitialize; m_AceFunc is closed here but the field is not
		/// cleared.
		/// </summary>
		private void RTDServerModule_RTDFinalize(object sender, System.EventArgs e)
		{
			m_AceFunc.Close();
			Dispose();
		}

		private void AceFunction_Disconnect(object sender, System.EventArgs e)
		{
			if (m_AceFunc == null) return;
			ADXRTDTopic topic = sender as ADXRTDTopic;
			if (topic == null) return;

			// Uses the same TopicID string that Connect registered, so the disconnect removes the
			// entry that this topic added.
			m_AceFunc.RemoveTopic(topic.TopicID.ToString());
		}

		/// <summary>
		/// Each numbered Connect and RefreshData pair only supplies its argument count to the
		/// shared helpers below.
		/// </summary>
		private void AceFunction0_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 0, AceFunction0);
		}

		private object AceFunction0_RefreshData(object sender)
		{
			return RefreshData(sender, 0);
		}

		private void AceFunction1_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 1, AceFunction1);
		}

		private object AceFunction1_RefreshData(object sender)
		{
			return RefreshData(sender, 1);
		}

		private void AceFunction2_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 2, AceFunction2);
		}

		private object AceFunction2_RefreshData(object sender)
		{
			return RefreshData(sender, 2);
		}

		private void AceFunction3_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 3, AceFunction3);
		}

		private object AceFunction3_RefreshData(object sender)
		{
			return RefreshData(sender, 3);
		}

		private void AceFunction4_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 4, AceFunction4);
		}

		private object AceFunction4_RefreshData(object sender)
		{
			return RefreshData(sender, 4);
		}

		private void AceFunction5_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 5, AceFunction5);
		}

		private object AceFunction5_RefreshData(object sender)
		{
			return RefreshData(sender, 5);
		}

		private void AceFunction6_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 6, AceFunction6);
		}

		private object AceFunction6_RefreshData(object sender)
		{
			return RefreshData(sender, 6);
		}

		private void AceFunction7_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 7, AceFunction7);
		}

		private object AceFunction7_RefreshData(object sender)
		{
			return RefreshData(sender, 7);
		}

		private void AceFunction8_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 8, AceFunction8);
		}

		private object AceFunction8_RefreshData(object sender)
		{
			return RefreshData(sender, 8);
		}

		private void AceFunction9_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 9, AceFunction9);
		}

		private object AceFunction9_RefreshData(object sender)
		{
			return RefreshData(sender, 9);
		}

		private void AceFunction10_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 10, AceFunction10);
		}

		private object AceFunction10_RefreshData(object sender)
		{
			return RefreshData(sender, 10);
		}

		private void AceFunction11_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 11, AceFunction11);
		}

		private object AceFunction11_RefreshData(object sender)
		{
			return RefreshData(sender, 11);
		}

		private void AceFunction12_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 12, AceFunction12);
		}

		private object AceFunction12_RefreshData(object sender)
		{
			return RefreshData(sender, 12);
		}

		private void AceFunction13_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 13, AceFunction13);
		}

		private object AceFunction13_RefreshData(object sender)
		{
			return RefreshData(sender, 13);
		}

		private void AceFunction14_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 14, AceFunction14);
		}

		private object AceFunction14_RefreshData(object sender)
		{
			return RefreshData(sender, 14);
		}

		private void AceFunction15_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 15, AceFunction15);
		}

		private object AceFunction15_RefreshData(object sender)
		{
			return RefreshData(sender, 15);
		}

		private void AceFunction16_Connect(object sender, System.EventArgs e)
		{
			Connect(sender, 16, AceFunction16);
		}

		private object AceFunction16_RefreshData(object sender)
		{
			return RefreshData(sender, 16);
		}

		/// <summary>
		/// Registers a connected topic: it copies no values from the topic's indexed strings,
		/// starting at index 2, and passes them with the function name from String02 under the
		/// topic's id. For topic 3, args holds topic[2], topic[3] and topic[4]; for topic 0 the
		/// array is empty.
		/// </summary>
		private void Connect(object sender, int no, ADXRTDTopic targetTopic)
		{
			ADXRTDTopic topic = sender as ADXRTDTopic;
			if (topic == null) return;

			string[] args = new string[no];
			for (int ii = 0; ii < no; ii++)
			{
				args[ii] = topic[ii + 2];
			}

			m_AceFunc.AddTopic(topic.TopicID.ToString(), topic.String02, args);
		}

		/// <summary>
		/// Returns whatever AceFunctions currently holds for this topic id; a sender that is not a
		/// topic yields null.
		/// </summary>
		private object RefreshData(object sender, int no)
		{
			ADXRTDTopic topic = sender as ADXRTDTopic;
			if (topic == null) return null;

			return m_AceFunc.GetData(topic.TopicID.ToString());
		}

	}
}
