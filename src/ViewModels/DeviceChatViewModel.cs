/*
 * Holds the message list and input for a chat with one peer device in a server room. Outgoing text
 * is added to the list first and then sent through the presence service; received messages come in
 * through AppendIncoming.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Drametia.Infrastructure;
using Drametia.Models;
using Drametia.Services;

namespace Drametia.ViewModels;

/// <summary>Chat con otro dispositivo del usuario a través del servidor (una sala).</summary>
public sealed partial class DeviceChatViewModel : ObservableObject
{
    private readonly IServerPresenceService _presence;
    private readonly IAuthService _auth;
    private readonly DeviceIdentity _identity;
    private readonly string _roomId;

    public DeviceChatViewModel(IServerPresenceService presence, IAuthService auth, DeviceIdentity identity, string roomId, ServerDevice peer)
    {
        _presence = presence;
        _auth = auth;
        _identity = identity;
        _roomId = roomId;
        Title = "Chat con " + peer.DisplayLabel;
    }

    public string Title { get; }

    public ObservableCollection<ChatMessage> Messages { get; } = new();

    [ObservableProperty] private string _chatInput = string.Empty;

    [RelayCommand]
    private async Task SendChatAsync()
    {
        var text = ChatInput.Trim();
        // Whitespace-only input is ignored and left in the box.
        if (text.Length == 0) return;
        // The input is cleared and the message shown before sending, so a failed send still leaves
        // it in the list; the failure only appears as a notice.
        ChatInput = string.Empty;
        Messages.Add(new ChatMessage
        {
            IsMine = true,
            SenderName = _auth.Username ?? _identity.DeviceName,
            Text = text,
            Timestamp = DateTimeOffset.Now,
        });
        try
        {
            await _presence.SendChatAsync(_roomId, text);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("No se pudo enviar el mensaje de chat: " + ex.Message);
            NoticeCenter.Show("No se pudo enviar el mensaje: el otro dispositivo ya no está conectado.");
        }
    }

    /// <summary>Añade un mensaje recibido del par (desde el hilo de la UI).</summary>
    public void AppendIncoming(ChatMessage message) => Messages.Add(message);
}
