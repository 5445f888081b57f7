/*
 * Decides whether this copy is licensed: only a licence file, read through LicenseRecord, that
 * verifies against WApp.PubV1 licenses it. Unlicensed, the layer passed to IsLicenced becomes the
 * trial stamp that is drawn on every image. The trial days count from the first run, whose date
 * is kept with the program's data.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using Watermark.I8n;
using Watermark.Models;

namespace Watermark.Lib
{
    public static class LicenceManager
    {
        private static bool? _lastLicenced;

        private static string DataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), WApp.AppName);

        private static string LicenceFilePath => Path.Combine(DataFolder, "licence.dat");

        private static string FirstRunFilePath => Path.Combine(DataFolder, "firstrun.dat");

        /// <summary>
        /// Raised when the licence state changes.
        /// </summary>
        public static event EventHandler LicencingEvent;

        public static bool IsLicenced(Layer layer)
        {
            var licenced = LoadLicence() != null;
            if (_lastLicenced.HasValue && _lastLicenced != licenced)
                LicencingEvent?.Invoke(null, EventArgs.Empty);
            _lastLicenced = licenced;

            if (!licenced && layer != null)
            {
                layer.Name = Strings.Trial;
                layer.Enabled = true;
                layer.TextWatermarkText = WApp.AppName + " " + Strings.Trial;
                layer.TextFont = FontFamily.GenericSansSerif.Name;
                layer.TextBold = true;
                layer.TextSizePercentageOfImage = true;
                layer.TextSizeUnits = 8;
                layer.TextColour.Colour = Color.White;
                layer.TextBorderColour.Colour = Color.Black;
                layer.TextBorderWidth = 1;
                layer.TextJustifyCentre = true;
                layer.LayerPosition = LayerPosition.Middle_Centre;
                layer.Transparency = 30;
            }

            return licenced;
        }

        public static int GetTotalUnlicencedDays()
        {
            return (int) DateTime.Now.Subtract(GetFirstRun()).TotalDays;
        }

        public static string GetLicencee()
        {
            return LoadLicence()?.LicenseKey ?? Strings.Trial;
        }

        public static string GetSerialNo()
        {
            return LoadLicence()?.ComputePayloadHash() ?? string.Empty;
        }

        private static LicenseRecord LoadLicence()
        {
            try
            {
                return LicenseRecord.LoadFromFile(LicenceFilePath, () => WApp.PubV1);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The date of the first run, written on the first call and read back on later ones.
        /// </summary>
        private static DateTime GetFirstRun()
        {
            DateTime firstRun;
            if (File.Exists(FirstRunFilePath) &&
                DateTime.TryParse(File.ReadAllText(FirstRunFilePath), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out firstRun))
                return firstRun;

            firstRun = DateTime.Now;
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(FirstRunFilePath, firstRun.ToString("o", CultureInfo.InvariantCulture));
            return firstRun;
        }
    }
}
