using System;
using System.Text.Json.Serialization;

namespace Drametia.Protocol;

/// <summary>Type of control message.</summary>
public enum ControlMessageType
{
    Hello,              // Sender → Receiver (bei RTC-Open)
    HelloAck,           // Receiver → Sender
    Resume,             // Receiver → Sender (Statusangabe)
    ChunkBegin,         // Sender → Receiver
    ChunkEnd,           // Sender → Receiver
    ChunkAck,           // Receiver → Sender
    FileComplete,       // Sender → Receiver (nach allen Chunks)
    FileAck,            // Receiver → Sender
    TransferComplete,   // Sender → Receiver (finaler Ack)
    Cancel,             // beide Richtungen (ganze Übertragung)
    FileCancel,         // beide Richtungen (einzelne Datei entfernen)
    Error               // beide Richtungen
}
