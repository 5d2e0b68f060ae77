/*
 * Immutable message carriers: SimpleMessage holds read-only text, and ComplexMessage pairs text
 * with a typed payload. Both are set only through their constructors.
 */
namespace Core.Helpers;

public class SimpleMessage
{
    private string message;

    public string Message
    {
        get
        {
            return message;
        }
    }

    public SimpleMessage(string message)
    {
        this.message = message;
    }
}

public class ComplexMessage<T>
{
    private string message;
    private T data;

    public string Message
    {
        get { return message; }
    }
    public T Data
    {
        get { return data; }
    }

    public ComplexMessage(string message, T data)
    {
        this.message = message;
        this.data = data;
    }
}
