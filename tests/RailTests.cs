using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Autodesk.AutoCAD.Geometry;
using NorvaRo;
using SelleTra;
using Xunit;

namespace Tests
{
    // The handrail centreline of the default end type, as the rail commands take it after their
    // licence check (HandrailDesign.BaseCentre): offset sections, developed, fitted by
    // HandrailBuilder. A 1000 landing is followed by a flight rising 1500 over 2000 (slope 0.75);
    // with the default 50 deep rail the landing rail lies at 1100 - 25 = 1075 and the flight rail
    // at 900 - 25 * 1.25 = 868.75 above the nosings, so the two meet at station 1275.
    public class RailTests
    {
        static Model Stair(double gap) => new Model
        {
            Plan = new IxteRo.Route { Length = 3000 + gap },
            Development = new Development
            {
                Sections =
                {
                    new Section { Landing = true, Points = new List<Point2d> { new Point2d(0, 0), new Point2d(1000, 0) } },
                    new Section { Points = new List<Point2d> { new Point2d(1000 + gap, 0), new Point2d(3000 + gap, 1500) } }
                }
            }
        };

        [Fact]
        public void HandrailRunsThroughTheCornerOfLandingAndFlight()
        {
            List<RailVertex> v = HandrailDesign.BaseCentre(Stair(0), new XElement("handrail"), true);
            Assert.Equal(3, v.Count);
            Assert.Equal(1275, v[1].Point.X, 6);
            Assert.Equal(1075, v[1].Point.Y, 6);
            Assert.Equal(2368.75, v[2].Point.Y, 6);
        }

        [Fact]
        public void CornerGetsTheJunctionArcOnlyWhereItFits()
        {
            // A 100 radius turning by atan(0.75) needs 33.3 of each leg and is fitted upwards; a
            // 10000 radius needs 3333, more than the 1275 landing leg, and the corner stays sharp.
            List<RailVertex> v = HandrailDesign.BaseCentre(Stair(0), new XElement("handrail", new XAttribute("radius", 100)), false);
            Assert.Equal(4, v.Count);
            Assert.Equal(1275 - 100 / 3.0, v[1].Point.X, 6);
            Assert.Equal(Math.Tan(Math.Atan(0.75) / 4), v[1].Bulge, 9);
            Assert.Equal(3, HandrailDesign.BaseCentre(Stair(0), new XElement("handrail", new XAttribute("radius", 10000)), false).Count);
        }

        [Fact]
        public void GapInTheDevelopmentIsRefusedAsOneCentreline()
        {
            // Sections 500 apart give two continuous rails, which a single centreline cannot hold.
            Assert.Throws<ArgumentException>(() => HandrailDesign.BaseCentre(Stair(500), new XElement("handrail"), true));
        }
    }
}
