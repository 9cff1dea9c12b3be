/*
 * Detail record attached to a location that holds title, content, image and URL text; Apartment
 * and Building derive from it and add no fields.
 */
using System.Data.Entity;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BL.Models
{
    public class LocationDetail
    {
        [Key]
        public virtual int ID { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        public string Image { get; set; }

        public string Url { get; set; }
        
    }

    public class Apartment : LocationDetail
    {

    }

    public class Building : LocationDetail
    {

    }
}
