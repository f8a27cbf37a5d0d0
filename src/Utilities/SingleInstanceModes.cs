using System;

namespace Utilities
{
    /// <summary>
    /// SingleInstance modes that determines the way of single instance restriction
    /// </summary>
    public enum SingleInstanceModes
    {
        /// <summary>
        /// Single instance object is not inited
        /// </summary>
        NotInited = 0,
        /// <summary>
        /// Restriction that enables only one application instance which is shared by all users
        /// </summary>
        ForEveryUser
    }
}
