/*
 * Keeps a rolling chat history and a one-line draft built from Unity's per-frame keyboard input.
 * Open starts a draft and calls ChatInputBlock.Begin so the game stops seeing keys, and Close ends
 * it with ChatInputBlock.End. While a draft is open, Update must be called once per frame; it
 * returns the finished text on Enter. Add stores received messages, and Note adds local system
 * lines.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using FenroNor.Protocol;

namespace FenroNor.Mod;

internal sealed class ChatBox
{
    public const int ShownLines = 8;
    public const float LineSeconds = 14f;
    /// <summary>
    /// The frame Open ran on, so Update ignores that frame's input and the key that opened the box
    /// is not typed into the draft.
    /// </summary>
    private int _openedFrame;

    public struct Line
    {
        public string From;
        public string Text;
        public bool System;
        /// <summary>
        /// Time.unscaledTime when the line was added, so line age is not affected by the game's
        /// time scale.
        /// </summary>
        public float At;
    }

    public readonly List<Line> Lines = new();
    public string Draft { get; private set; } = "";
    public bool Typing { get; private set; }

    public void Add(ChatMessage m)
    {
        Lines.Add(new Line { From = m.From ?? "", Text = m.Text ?? "", System = m.System, At = Time.unscaledTime });
        // Only Add trims the history, oldest first, to 30 lines; Note appends without trimming.
        while (Lines.Count > 30)
        {
            Lines.RemoveAt(0);
        }
    }

    public void Note(string text) => Lines.Add(new Line { Text = text, System = true, At = Time.unscaledTime });

    public void Open()
    {
        // A second Open while typing keeps the current draft and does not call
        // ChatInputBlock.Begin again.
        if (Typing)
        {
            return;
        }
        Typing = true;
        Draft = "";
        _openedFrame = Time.frameCount;
        ChatInputBlock.Begin();
    }

    public void Close()
    {
        if (!Typing)
        {
            return;
        }
        Typing = false;
        Draft = "";
        ChatInputBlock.End();
    }

    /// <summary>
    /// Feeds one frame of keys. Returns the text to send when Enter is pressed on a non-empty
    /// line.
    /// </summary>
    public string? Update()
    {
        if (!Typing)
        {
            return null;
        }
        // Escape is checked before the opening-frame guard, so it closes the box even on the frame
        // it opened.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return null;
        }
        if (Time.frameCount == _openedFrame)
        {
            return null;
        }

        var submit = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
        var sb = new StringBuilder(Draft);
        foreach (var ch in Input.inputString)
        {
            // Backspace removes the last character; on an empty draft it does nothing.
            if (ch == '\b')
            {
                if (sb.Length > 0)
                {
                    sb.Length--;
                }
            }
            else if (ch == '\n' || ch == '\r')
            {
                // A newline in inputString submits the draft, just as the Return key does.
                submit = true;
            }
            else if (!char.IsControl(ch) && sb.Length < 120)
            {
                sb.Append(ch);
            }
        }
        Draft = sb.ToString();

        if (!submit)
        {
            return null;
        }
        // For example, a draft of "  hi " sends "hi"; a draft of only spaces closes the box and
        // returns null.
        var text = Draft.Trim();
        Close();
        return text.Length > 0 ? text : null;
    }
}
