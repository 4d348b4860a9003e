/*
 * Supplies the palette of colors offered for configuration, plus three default monitor colors. The
 * constructor first replaces the three hard-coded defaults with application resources where
 * present. GetConfigurationColors then builds the palette once, on first call, from fixed hex
 * tables and makes sure each default is in it, inserting missing ones at the front. The same list
 * instance is cached and returned on every later call, so changes a caller makes to it are seen by
 * all.
 */
using PerfTuneCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace PerfTune.Managers
{
  public class ColorManager : IColorManager
  {
    /// <summary>
    /// Null until the first GetConfigurationColors call, then the cached palette.
    /// </summary>
    private List<Color> colorList;
    private Color defaultMonitorColor = new Color()
    {
      A = byte.MaxValue,
      R = 12,
      G = 147,
      B = 237
    };
    private Color defaultMonitorDangerColor = new Color()
    {
      A = byte.MaxValue,
      R = 237,
      G = 12,
      B = 12
    };
    private Color defaultMonitorWarningColor = new Color()
    {
      A = byte.MaxValue,
      R = 237,
      G = 237,
      B = 12
    };

    public ColorManager()
    {
      this.LoadDefaultMonitorColors();
    }

    public List<Color> GetConfigurationColors()
    {
      // The lock lets only one thread run the lazy build; threads that wait then find colorList
      // already set.
      lock (this)
      {
        if (this.colorList == null)
        {
          this.LoadColors();
          // Defaults are compared by value, after any resource override, so a default already in
          // the tables is not added twice; a missing monitor, danger or warning default goes in at
          // index 0, 1 or 2 respectively.
          if (!this.colorList.Any<Color>(c => c.Equals((object) this.defaultMonitorColor)))
          {
            this.colorList.Insert(0, this.defaultMonitorColor);
          }

          if (!this.colorList.Any<Color>(c => c.Equals((object) this.defaultMonitorDangerColor)))
          {
            this.colorList.Insert(1, this.defaultMonitorDangerColor);
          }

          if (!this.colorList.Any<Color>(c => c.Equals((object) this.defaultMonitorWarningColor)))
          {
            this.colorList.Insert(2, this.defaultMonitorWarningColor);
          }
        }

        return this.colorList;
      }
    }

    public Color GetDefaultColor(DefaultColorKey key)
    {
      // Black is returned for any key other than the three handled below.
      Color color = System.Windows.Media.Colors.Black;
      switch (key)
      {
        case DefaultColorKey.Monitors:
          color = this.defaultMonitorColor;
          break;
        case DefaultColorKey.MonitorDanger:
          color = this.defaultMonitorDangerColor;
          break;
        case DefaultColorKey.MonitorWarning:
          color = this.defaultMonitorWarningColor;
          break;
      }

      return color;
    }

    /// <summary>
    /// Reads the first six characters as red, green and blue hex pairs, in either letter case, with
    /// alpha fixed at 255; for example "1f2030" gives 31, 32 and 48. Fewer than six characters
    /// throws ArgumentOutOfRangeException, and non-hex characters throw FormatException.
    /// </summary>
    private static Color ColorFromHex(string hex)
    {
      int red = Convert.ToInt32(hex.Substring(0, 2), 16);
      int green = Convert.ToInt32(hex.Substring(2, 2), 16);
      int blue = Convert.ToInt32(hex.Substring(4, 2), 16);
      return Color.FromArgb(byte.MaxValue, (byte) red, (byte) green, (byte) blue);
    }

    private void LoadColors()
    {
      // Resets the palette and fills it in table order: 46 bright, 46 dark, then 11 grey entries,
      // 103 in all before any defaults are inserted.
      this.colorList = new List<Color>();
      string[] brightHues = new string[46]
      {
        "0c93ed",
        "ed660c",
        "0cedc0",
        "0ced0c",
        "ed0c0c",
        "ed390c",
        "ed930c",
        "EDAA0C",
        "edc00c",
        "EDD70C",
        "eded0c",
        "D7ED0C",
        "c0ed0c",
        "AAED0C",
        "93ed0c",
        "7DED0C",
        "66ed0c",
        "39ed0c",
        "0ced39",
        "0ced66",
        "0ced93",
        "0ceded",
        "0CD7ED",
        "0cc0ed",
        "0c66ed",
        "0C50ED",
        "0c39ed",
        "0c0ced",
        "390ced",
        "500CED",
        "660ced",
        "7D0CED",
        "930ced",
        "AA0CED",
        "c00ced",
        "D70CED",
        "ed0ced",
        "ED0CD7",
        "ed0cc0",
        "ED0CAA",
        "ed0c93",
        "ED0C7D",
        "ed0c66",
        "ed0c39",
        "D9291D",
        "c44500"
      };
      string[] darkHues = new string[46]
      {
        "8c00c4",
        "731d1d",
        "732e1d",
        "733f1d",
        "73481D",
        "73501d",
        "73591D",
        "73621d",
        "736B1D",
        "73731d",
        "62731d",
        "59731D",
        "50731d",
        "3f731d",
        "2e731d",
        "1d731d",
        "1d732e",
        "1d733f",
        "1d7350",
        "1D7359",
        "1d7362",
        "1d7373",
        "1D6B73",
        "1d6273",
        "1D5973",
        "1d5073",
        "1D4873",
        "1d3f73",
        "1D3773",
        "1d2e73",
        "1d1d73",
        "2e1d73",
        "371D73",
        "3f1d73",
        "481D73",
        "501d73",
        "591D73",
        "621d73",
        "6B1D73",
        "731d73",
        "731D6B",
        "731d62",
        "731d50",
        "731D48",
        "731d3f",
        "731d2e"
      };
      string[] greys = new string[11]
      {
        "474747",
        "535353",
        "5e5e5e",
        "6B6B6B",
        "777777",
        "848484",
        "919191",
        "9E9E9E",
        "ababab",
        "B9B9B9",
        "c6c6c6"
      };
      Array.ForEach<string>(brightHues, p =>
      {
        this.colorList.Add(ColorManager.ColorFromHex(p));
      });
      Array.ForEach<string>(darkHues, p =>
      {
        this.colorList.Add(ColorManager.ColorFromHex(p));
      });
      Array.ForEach<string>(greys, p =>
      {
        this.colorList.Add(ColorManager.ColorFromHex(p));
      });
    }

    private void LoadDefaultMonitorColors()
    {
      try
      {
        // A missing resource yields null and keeps the hard-coded default. A resource of another
        // type makes the cast throw, which the catch logs, leaving the fields not yet assigned at
        // their defaults; a null Application.Current also ends in the catch.
        this.defaultMonitorColor = (Color?) Application.Current.TryFindResource("DefaultMonitorColor") ?? this.defaultMonitorColor;
        this.defaultMonitorWarningColor = (Color?) Application.Current.TryFindResource("DefaultMonitorWarningColor") ?? this.defaultMonitorWarningColor;
        this.defaultMonitorDangerColor = (Color?) Application.Current.TryFindResource("DefaultMonitorDangerColor") ?? this.defaultMonitorDangerColor;
      }
      catch (Exception ex)
      {
        Logging.LogError(ex?.ToString() + "Exception thrown while loading monitor colors from resource files.");
      }
    }
  }
}
