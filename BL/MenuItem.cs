using System.Linq;
using System.Data.Entity;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace BL
{
    public class MenuItem
    {
        /// <summary>
        /// Both lists are created on first read, so callers never see null and can add to them
        /// directly.
        /// </summary>
        private List<Location> _Locations;
        private List<MenuItem> _Children;
       
        [Key]
        public virtual int ID { get; set; }
        
        public virtual string Name { get; set; }
        
        public virtual List<Location> Locations { get { return _Locations ?? (_Locations = new List<Location>()); } set { this._Locations = value; } }

        /// <summary>
        /// Left out of JSON so serializing the tree does not loop from child back to parent.
        /// </summary>
        [JsonIgnore]
        public virtual MenuItem Parent { get; set; }

        public virtual List<MenuItem> Children { get { return _Children ?? (_Children = new List<MenuItem>()); } set { this._Children = value; } }

        /// if true it will auto focus to the menu item only if specified in the request
        public virtual bool ShowFocusing { get; set; }

        /// if true it will auto routing to the menu item only if specified in the request //
        public virtual bool ShowRouting { get; set; }

        public virtual bool ShowLogging { get; set; }

        //the name of menu item picture
        public virtual string PictureName { get; set; }

        /// <summary>
        /// Gets only main menus.
        /// </summary>
        public static List<MenuItem> GetMainMenus(Context context)
        {
            // Only root entries are loaded here; their children come through the lazy Children
            // property while the context is open.
            return context.Menus.Where(m => m.Parent == null).ToList();
        }

    }
}
