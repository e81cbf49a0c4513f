using System;

namespace WelroVo.Enums
{
    /// <summary>
    /// Flags to control logging output
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        /// <summary>
        /// Logging level - ERROR
        /// </summary>
        ERROR = 0x1,

        /// <summary>
        /// Logging level - WARNING
        /// </summary>
        WARNING = 0x2,

        /// <summary>
        /// Logging level - LOG
        /// </summary>
        LOG = 0x4,

        /// <summary>
        /// Logging level - DETAILED
        /// </summary>
        DETAILED = 0x8,

        /// <summary>
        /// Logging level - ELEMENTSIN
        /// </summary>
        ELEMENTSIN = 0x10,

        /// <summary>
        /// Logging level - ELEMENTSOUT
        /// </summary>
        ELEMENTSOUT = 0x20,

        /// <summary>
        /// Logging level - LIMITEDBYTESIN
        /// </summary>
        LIMITEDBYTESIN = 0x40,

        /// <summary>
        /// Logging level - LIMITEDBYTESOUT
        /// </summary>
        LIMITEDBYTESOUT = 0x80,

        /// <summary>
        /// Logging level - ALLBYTESIN
        /// </summary>
        ALLBYTESIN = 0x100,

        /// <summary>
        /// Logging level - ALLBYTESOUT
        /// </summary>
        ALLBYTESOUT = 0x200,

        /// <summary>
        /// Logging level - JPIP
        /// </summary>
        JPIP = 0x400,

        /// <summary>
        /// Logging level - CODEC
        /// </summary>
        CODEC = 0x1000,

        /// <summary>
        /// Logging level - DEBUG
        /// </summary>
        DEBUG = 0x2000,

        /// <summary>
        /// Logging level - CACHE
        /// </summary>
        CACHE = 0x4000,

        /// <summary>
        /// Logging level - PROFILE
        /// </summary>
        PROFILE = 0x8000,

        /// <summary>
        /// Logging level - LOW
        /// </summary>
        LOW = ERROR + WARNING + LOG,

        /// <summary>
        /// Logging level - MEDIUM
        /// </summary>
        MEDIUM = LOW + DETAILED + ELEMENTSIN + ELEMENTSOUT,

        /// <summary>
        /// Logging level - HIGH
        /// </summary>
        HIGH = MEDIUM + LIMITEDBYTESIN + LIMITEDBYTESOUT + ALLBYTESIN + ALLBYTESOUT,

    }
}
