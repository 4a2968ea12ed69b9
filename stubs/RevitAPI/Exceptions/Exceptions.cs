// Stand-in for Revit's API, written from the add-in's calls: the exceptions the stand-in throws.
namespace Autodesk.Revit.Exceptions;

/// <summary>
/// Derives from System.ArgumentException here, so catching that also catches this; Revit's class
/// derives from Revit's ApplicationException.
/// </summary>
public class ArgumentException : System.ArgumentException
{
    public ArgumentException(string message) : base(message) { }
}
public class ArgumentsInconsistentException : ArgumentException
{
    public ArgumentsInconsistentException(string message) : base(message) { }
}
public class InvalidOperationException : System.InvalidOperationException
{
    public InvalidOperationException(string message) : base(message) { }
}
public class ModificationOutsideTransactionException : InvalidOperationException
{
    public ModificationOutsideTransactionException(string message) : base(message) { }
}
public class ModificationForbiddenException : InvalidOperationException
{
    public ModificationForbiddenException(string message) : base(message) { }
}
public class FileArgumentAlreadyExistsException : ArgumentException
{
    public FileArgumentAlreadyExistsException(string message) : base(message) { }
}
public class FileNotFoundException : ArgumentException
{
    public FileNotFoundException(string message) : base(message) { }
}
public class InvalidObjectException : InvalidOperationException
{
    public InvalidObjectException(string message) : base(message) { }
}
