using System;

namespace Monitor {
    /// <summary>
    /// Exception is thrown when generation a metrics report.
    /// </summary>
    class MetricsReportException : Exception {
        /// <summary>
        /// Keeps the cause as InnerException so the failure stays traceable.
        /// </summary>
        public MetricsReportException(string msg, Exception inner)
            : base(msg, inner)
        {}
    }
}
