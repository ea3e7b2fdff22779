/*
 * Holds one settable NewExpiryDate value and has no other behaviour.
 */
using System;

namespace Box.Backstage.Managers
{
    public class ShareViewManagerBase
    {
        public DateTime NewExpiryDate { get; set; }
        
    }
}
