/*
 * Maps a tile size to a fixed set of margins and box, icon, font and button sizes. The constructor
 * sets all of them together, and each is exposed as a settable property. Sizes are WPF
 * device-independent units.
 */
using System.Windows;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// Re-usable class for defining basic properties for tiles and controls that belong on the tiles
    /// </summary>
    public class CoreTileProperties
    {
        /// <summary>
        /// Small is the default. The per-core grid picks Large for fewer than 8 cores, Medium for
        /// up to 64, and Small above that.
        /// </summary>
        public enum CoreTileSize { Small, Medium, Large };

        public CoreTileProperties(CoreTileSize size = CoreTileSize.Small)
        {
            // Each branch sets every property, so no property is left at its zero default whatever
            // size is passed.
            switch(size)
            {
                case CoreTileSize.Small:
                    RatioMargin = new Thickness { Top = 5 };
                    MonitorMargin = new Thickness { Top =5, Left = 2, Right = 2 };
                    BoxSize = 75;
                    FavIconSize = 14;
                    SmallFontSize = 12;
                    LargeFontSize = 16;
                    SuperscriptFontSize = 8;
                    RepeatButtonSize = 16;
                    break;

                case CoreTileSize.Medium:
                    RatioMargin = new Thickness { Top = 10 };
                    // Medium alone gives MonitorMargin a bottom inset.
                    MonitorMargin = new Thickness { Top = 8, Left = 2, Right = 2, Bottom = 4 };
                    BoxSize = 120;
                    FavIconSize = 18;
                    SmallFontSize = 18;
                    LargeFontSize = 26;
                    SuperscriptFontSize = 12;
                    RepeatButtonSize = 22;
                    break;

                case CoreTileSize.Large:
                    RatioMargin = new Thickness { Top = 20 };
                    MonitorMargin = new Thickness { Top = 20, Left = 4, Right = 4 };
                    BoxSize = 150;
                    FavIconSize = 22;
                    SmallFontSize = 20;
                    LargeFontSize = 32;
                    SuperscriptFontSize = 16;
                    RepeatButtonSize = 28;
                    break;

                // Reached only for a value outside the three named members, such as an integer
                // cast to CoreTileSize. Its sizes sit between Small and Medium, e.g. a 100 box
                // against 75 and 120.
                default:
                    RatioMargin = new Thickness { Top = 10 }; ;
                    MonitorMargin = new Thickness { Top = 8, Left = 2, Right = 2 };
                    BoxSize = 100;
                    FavIconSize = 18;
                    SmallFontSize = 16;
                    LargeFontSize = 24;
                    SuperscriptFontSize = 12;
                    RepeatButtonSize = 20;
                    break;
            }
        }

        /// <summary>
        /// The setters let a caller override single values after construction; nothing here raises
        /// change notifications.
        /// </summary>
        public Thickness RatioMargin { get; set; }
        public Thickness MonitorMargin { get; set; }

        public double BoxSize { get; set; }

        public double FavIconSize { get; set; }

        public double SmallFontSize { get; set; }

        public double LargeFontSize { get; set; }

        public double SuperscriptFontSize { get; set; }

        public double RepeatButtonSize { get; set; }
    }
}
