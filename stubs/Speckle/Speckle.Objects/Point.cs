// Stand-in for Speckle.Objects (Speckle.Objects.Geometry.Point): a point with its units.
// `value` is the coordinates as a list [x, y, z]; the converter sets it by reflection.
using System.Collections.Generic;
using Speckle.Sdk.Models;

namespace Speckle.Objects.Geometry
{
    public class Point : Base
    {
        public Point(double x, double y, double z, string units, string applicationId = null)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.units = units;
            this.applicationId = applicationId;
        }

        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        public string units { get; set; }

        public List<double> value
        {
            get { return new List<double> { x, y, z }; }
            set
            {
                x = value[0];
                y = value[1];
                z = value[2];
            }
        }
    }
}
