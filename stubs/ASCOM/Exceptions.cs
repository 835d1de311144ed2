// Stand-in for the ASCOM Platform: the exceptions a driver throws to its client.
namespace ASCOM
{
    /// <summary>
    /// This takes only a message here; the platform's DriverException also has constructors that
    /// take an error number and an inner exception.
    /// </summary>
    public class DriverException : System.Exception
    {
        public DriverException(string message) : base(message)
        {
        }
    }

    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message) : base(message)
        {
        }
    }

    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string message) : base(message)
        {
        }

        public InvalidValueException(string propertyOrMethod, string value, string range)
            : base(propertyOrMethod + ": " + value + " is not a valid value, the valid range is " + range)
        {
        }
    }

    public class InvalidOperationException : DriverException
    {
        public InvalidOperationException(string message) : base(message)
        {
        }
    }

    public class PropertyNotImplementedException : DriverException
    {
        public PropertyNotImplementedException(string property, bool accessorSet)
            : base("Property " + property + (accessorSet ? " Set" : " Get") + " is not implemented by this driver")
        {
        }
    }

    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method)
            : base("Method " + method + " is not implemented by this driver")
        {
        }
    }

    public class ActionNotImplementedException : DriverException
    {
        public ActionNotImplementedException(string message) : base(message)
        {
        }
    }
}
