using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models
{
    /// <summary>
    /// Represents the result of a data loading operation with success/failure tracking.
    /// </summary>
    /// <typeparam name="T">The type of data being loaded</typeparam>
    public sealed class DataLoadResult<T>
    {
        /// <summary>
        /// The loaded data, or an empty list if loading failed.
        /// </summary>
        public List<T> Data { get; set; } = new();

        /// <summary>
        /// Indicates whether the data loading operation succeeded.
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Error message if the operation failed, empty if successful.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// The exception that caused the failure, if any.
        /// </summary>
        public Exception? Exception { get; set; }

        /// <summary>
        /// Creates a successful data load result.
        /// </summary>
        /// <param name="data">The loaded data</param>
        /// <returns>Successful result</returns>
        public static DataLoadResult<T> Success(List<T> data) => new()
        {
            Data = data,
            IsSuccess = true
        };

        /// <summary>
        /// Creates a failed data load result.
        /// </summary>
        /// <param name="errorMessage">Error description</param>
        /// <param name="exception">The underlying exception</param>
        /// <returns>Failed result</returns>
        public static DataLoadResult<T> Failure(string errorMessage, Exception? exception = null) => new()
        {
            Data = new List<T>(),
            IsSuccess = false,
            ErrorMessage = errorMessage,
            Exception = exception
        };
    }
}
