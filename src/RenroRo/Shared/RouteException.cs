using System;
namespace RenroRo.Shared
{
    /// <summary>
    /// Represents errors that occur during execution of a Route Planner.
    /// <para>All exceptions thrown by Galtaro Components are derived from this class.</para>
    /// </summary>
    /// <seealso cref="T:System.Exception"/>
    public class RouteException : Exception
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>RouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>RouteException</strong> class.
        /// </summary>
        public RouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>RouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public RouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>RouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public RouteException(string exceptionMessage, Exception innerException) : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when a null reference exception is passed to a route method 
    /// that does not accept it as a valid argument.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class ArgumentNullRouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>ArgumentNullRouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>ArgumentNullRouteException</strong> class.
        /// </summary>
        public ArgumentNullRouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>ArgumentNullRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public ArgumentNullRouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>ArgumentNullRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public ArgumentNullRouteException(string exceptionMessage, Exception innerException)
            : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when the value of an argument used when calling 
    /// a route method is outside the allowable range of values as defined by the method.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class ArgumentOutOfRangeRouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>ArgumentOutOfRangeRouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>ArgumentOutOfRangeRouteException</strong> class.
        /// </summary>
        public ArgumentOutOfRangeRouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>ArgumentOutOfRangeRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public ArgumentOutOfRangeRouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>ArgumentOutOfRangeRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public ArgumentOutOfRangeRouteException(string exceptionMessage, Exception innerException)
            : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when a method is called with invalid arguments. 
    /// This is the base class for exceptions that are thrown when a method fails because of an invalid parameter.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class InvalidArgumentRouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>InvalidArgumentRouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>InvalidArgumentRouteException</strong> class.
        /// </summary>
        public InvalidArgumentRouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>InvalidArgumentRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public InvalidArgumentRouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>InvalidArgumentRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public InvalidArgumentRouteException(string exceptionMessage, Exception innerException)
            : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when a route method call is invalid for the current state of the object.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class InvalidOperationRouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>InvalidOperationRouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>InvalidOperationRouteException</strong> class.
        /// </summary>
        public InvalidOperationRouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>InvalidOperationRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public InvalidOperationRouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>InvalidOperationRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public InvalidOperationRouteException(string exceptionMessage, Exception innerException)
            : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when a method is invalid due to a licensing issue.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class InvalidLicenseRouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>InvalidLicenseRouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>InvalidLicenseRouteException</strong> class.
        /// </summary>
        public InvalidLicenseRouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>InvalidLicenseRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public InvalidLicenseRouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>InvalidLicenseRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public InvalidLicenseRouteException(string exceptionMessage, Exception innerException)
            : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when a method is invalid due to RenroRo 
    /// not having the necessary license to perform that type of operation.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class NoLicenseRouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>NoLicenseRouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>NoLicenseRouteException</strong> class.
        /// </summary>
        public NoLicenseRouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>NoLicenseRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public NoLicenseRouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>NoLicenseRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public NoLicenseRouteException(string exceptionMessage, Exception innerException)
            : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when a method is called that has not been implemented in RenroRo.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class NotImplementedRouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>NotImplementedRouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>NotImplementedRouteException</strong> class.
        /// </summary>
        public NotImplementedRouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>NotImplementedRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public NotImplementedRouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>NotImplementedRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public NotImplementedRouteException(string exceptionMessage, Exception innerException)
            : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when an unknown error is encountered in RenroRo.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class InternalErrorRouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>InternalErrorRouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>InternalErrorRouteException</strong> class.
        /// </summary>
        public InternalErrorRouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>InternalErrorRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public InternalErrorRouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>InternalErrorRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public InternalErrorRouteException(string exceptionMessage, Exception innerException) : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when a method is called with an invalid node.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class InvalidNodeRouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>InvalidNodeRouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>InvalidNodeRouteException</strong> class.
        /// </summary>
        public InvalidNodeRouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>InvalidNodeRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public InvalidNodeRouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>InvalidNodeRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public InvalidNodeRouteException(string exceptionMessage, Exception innerException) : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when a method is called with an invalid link.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class InvalidLinkRouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>InvalidLinkRouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>InvalidLinkRouteException</strong> class.
        /// </summary>
        public InvalidLinkRouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>InvalidLinkRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public InvalidLinkRouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>InvalidLinkRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public InvalidLinkRouteException(string exceptionMessage, Exception innerException) : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when a method fails in reading/writing a file.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class FileIORouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>FileIORouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>FileIORouteException</strong> class.
        /// </summary>
        public FileIORouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>FileIORouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public FileIORouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>FileIORouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public FileIORouteException(string exceptionMessage, Exception innerException) : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when a method is invalid due to a trial or demo issue.
    /// </summary>
    /// <seealso cref="T:RenroRo.Shared.RouteException"/>
    public class TrialRouteException : RouteException
    {
        #region Constructor
        /// <overloads>
        /// Initializes a new instance of the <strong>TrialRouteException</strong> class.
        /// </overloads>
        /// <see cref="P:System.Exception.Message"/>
        /// <see cref="P:System.Exception.InnerException"/>
        /// <see langword="new"/>
        /// <summary>
        /// Initializes a new instance of the <strong>TrialRouteException</strong> class.
        /// </summary>
        public TrialRouteException()
            : base()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <strong>TrialRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        public TrialRouteException(string exceptionMessage) : base(exceptionMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <strong>TrialRouteException</strong> class.
        /// </summary>
        /// <param name="exceptionMessage">Error Message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. 
        /// If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public TrialRouteException(string exceptionMessage, Exception innerException)
            : base(exceptionMessage, innerException)
        {
        }
        #endregion
    }
}
