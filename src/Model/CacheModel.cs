/*
 * Serialized to JSON as order external data linking an order to a guest.
 */
using System;

namespace Get.Front.Plugins.PoolEnterance.Model
{
    public class CacheModel
    {
        public Guid Table { get; set; }
        public Guid Guest { get; set; }
        public string Card { get; set; }
    }
}
