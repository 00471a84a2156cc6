using System;


namespace Messaging
{
    /// <summary>
    /// Strongly typed information about message entries
    /// </summary>
    public enum SchemaFieldType
    {
        /// <summary>
        /// Unknown is 0, the default value of an unset field.
        /// </summary>
        Unknown=0,
        Boolean,
        Integer,
        Real,
        ByteStream,
        String,
        Object,
        Enum,
        Integer64,
        Guid,
        Message,
        Sooid
    }
}

/// <summary>
/// The base interface for a message, these all have a type name and
/// can be serialized to and from an IMessageWriter interface
/// </summary>
public interface IMessage : ICloneable
{
    
    /// <summary>
    /// Serialize the message to the writer passed in 
    /// probably called from a message encoder
    /// </summary>
    /// <param name="writer">the message encoder that will write this message</param>
    void Serialize(IMessageWriter writer);

   
    /// <summary>
    /// The key function that allows us to use strings as the storage mechanism
    /// for dynamic messages, but still use C# static messages that contain state info
    /// that is unknown to the DynamicMessage implementation of this interface
    /// </summary>
    /// <param name="name"></param>
    /// <param name="value"></param>
    void SetField(string name, object value);


    /// <summary>
    /// Get a structured submessage as IMessage object. Use this instaed of SetField when creating structured messages.
    /// @returns an empty message of the right type, unless there is a custom instantiator
    /// @param name
    /// </summary>
    IMessage MakeObjectField(string name);

    /// <summary>
    /// validate that the message is correctly constructed
    /// </summary>
    /// <param name="prefix">prefix messages with this</param>
    void Validate(string prefix);
    /// <summary>
    /// name "shortname" of the message type
    /// </summary>
    string MessageTypeName
    {
        get;
    }
}

/// <summary>
/// One WriteField overload exists for each scalar kind; nested messages go through WriteObject or
/// WriteMessage, and arrays are bracketed by BeginArray and EndArray with the same name.
/// </summary>
public interface IMessageWriter
{
    void WriteField(string name, int value);
    void WriteField(string name, string value);
    void WriteField(string name, double value);
    void WriteField(string name, byte[] value);
    void WriteField(string name, bool value);
    void WriteField(string name, Guid value);
    void WriteField(string name, Sooid value);
    void WriteField(string name, long value);
    void WriteObject(string name, IMessage value);
    void BeginArray(string name);
    void EndArray(string name);
    void WriteMessage(string name, IMessage value);
    void Close();
}



/// <summary>
/// Raised when the owning server closes before the context has sent its final reply.
/// </summary>
public delegate void RequestContextDiedDelegate(IRequestContext cx);

/// <summary>
/// This is the context of a particular message request that has been dispatched to
/// a message server.  You can use this context to [optionally] send one or more
/// responses to this request as IMessages.  The last request sent should be final,
/// and the client may or may not be able to udnerstand things after that.
/// </summary>
public interface IRequestContext
{
    /// <summary>
    /// Once a final reply has been sent, the context must not send any more replies.
    /// </summary>
    void SendResponse(IMessage m, bool isFinal);
    void SendResponse(IMessage m);
    event RequestContextDiedDelegate Died;
}
