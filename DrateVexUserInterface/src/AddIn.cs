/*
 * Hooks DrateVex into Excel as a COM add-in. When Excel connects, OnConnection keeps the Excel
 * application object and loads the settings into GlobalContext. Excel then asks GetCustomUI for
 * the ribbon XML. Its four buttons all call OnButton, which tells them apart by id and opens the
 * matching window modally. OnConnection has to run before any button is pressed, because three of
 * the windows are given the Excel application it stored.
 */
using System;
using System.Runtime.InteropServices;
using DrateVex.Core;
using DrateVex.Core.Models;
using DrateVex.UserInterface.Views;
using Extensibility;
using Microsoft.Office.Core;

namespace DrateVex.UserInterface
{
    /// <summary>
    /// The COM add-in that Excel loads: it loads the settings and gives the ribbon whose buttons
    /// open the four windows.
    /// </summary>
    [ComVisible(true)]
    [Guid("6C1B8E0A-3F1D-4B7E-9C55-2E8D1A7F4B10")]
    [ProgId("DrateVex.AddIn")]
    public class AddIn : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Null until OnConnection sets it; the Settings, Download and Upload windows receive it.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Application ExcelApp;

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            ExcelApp = (Microsoft.Office.Interop.Excel.Application)Application;
            GlobalContext.Settings = Settings.Load();
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        /// <summary>
        /// RibbonID is not read, so Excel gets the same XML for whichever ribbon it asks about.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            return @"<customUI xmlns=""http://schemas.microsoft.com/office/2009/07/customui"">
  <ribbon><tabs><tab id=""DrateVexTab"" label=""Evnovo""><group id=""DrateVexGroup"" label=""Evnovo"">
    <button id=""Login"" label=""Login"" size=""large"" onAction=""OnButton"" />
    <button id=""Settings"" label=""Settings"" size=""large"" onAction=""OnButton"" />
    <button id=""Download"" label=""Download"" size=""large"" onAction=""OnButton"" />
    <button id=""Upload"" label=""Upload"" size=""large"" onAction=""OnButton"" />
  </group></tab></tabs></ribbon>
</customUI>";
        }

        /// <summary>
        /// Each button's onAction attribute names this method, so renaming it means changing the
        /// XML as well. An id the switch doesn't list does nothing.
        /// </summary>
        public void OnButton(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "Login": new LoginView().ShowDialog(); break;
                case "Settings": new SettingsView(ExcelApp).ShowDialog(); break;
                case "Download": new DownloadView(ExcelApp).ShowDialog(); break;
                case "Upload": new UploadView(ExcelApp).ShowDialog(); break;
            }
        }
    }
}
