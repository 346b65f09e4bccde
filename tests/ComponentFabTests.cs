/*
 * Builds one 300 by 200 rectangular loop through reflection, draws it with the flat-pattern
 * builder into a fresh in-memory drawing, and checks that it produces exactly one polyline on the
 * cut layer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Tests
{
    // Component fab marks and their DXF (JSDFABTREADS, JSDFABINFILLS, JSDFABPARTDXF): the flat
    // pattern that both draw after the licence check.
    public class ComponentFabTests
    {
        [Fact]
        public void FlatPatternOutlineGoesOnTheCutLayer()
        {
            var vertex = Plugin.Assembly.GetType("Licensing.BendMath+Vertex2");
            // The list is built over the reflected vertex type so the builder receives a correctly
            // typed List.
            var loop = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(vertex));
            // The corners go in order around the rectangle, each with a zero third coordinate.
            foreach (var (x, y) in new[] { (0.0, 0.0), (300.0, 0.0), (300.0, 200.0), (0.0, 200.0) })
                loop.Add(Activator.CreateInstance(vertex, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { x, y, 0.0 }, null));
            // The outer list takes its element type from the runtime type of loop.
            var loops = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(loop.GetType()));
            loops.Add(loop);
            var db = new Database(true, true);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                Plugin.Call("Licensing.FabDrawingBuilder", "Flat", tr, ms, new XElement("mark", new XElement("rails")), loops, false, db);
                // Assert.Single fails on zero or several polylines, so any extra outline breaks
                // the test.
                var outline = Assert.Single(ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Polyline>());
                Assert.Equal("WELROZO_FAB_PART_CUT", outline.Layer);
            }
        }
    }
}
