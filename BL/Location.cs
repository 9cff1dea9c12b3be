/*
 * Stored map point with single-precision latitude and longitude and an optional detail record;
 * LatLng is computed on read and not stored.
 */
using System.Data.Entity;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BL
{
    public class Location
    {
        
        [Key]
        public virtual int ID { get; set; }
        public virtual float Lat { get; set; }
        public virtual float Lng { get; set; }
        
        [NotMapped]
        public virtual string LatLng
        {
            get
            {
                // Lat 1.5 and Lng 2 give "[1.5,2]".
                return string.Format("[{0},{1}]", Lat, Lng);
            }
        }
        
        public virtual Models.LocationDetail Details { get; set; }
    }
}
