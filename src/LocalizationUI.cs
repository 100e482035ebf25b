/*
 * Declares the app's translatable UI strings, each pairing a key with the English text shown when
 * no resource file supplies a translation. Every property builds a fresh Translatable on each
 * read. GetAllTranslatables yields all twelve so that the string-based Translate can find a
 * default by key.
 */
using System.Collections.Generic;

namespace WelnoVik
{
    /// <summary>
    /// A plain pair of key and default text; the init-only setters fix both once the object is
    /// built.
    /// </summary>
    public sealed class Translatable : ITranslatable
    {
        /// <summary>
        /// Must match a name attribute in Resources.resw for a packaged translation to take
        /// precedence over DisplayName.
        /// </summary>
        public string Key { get; init; } = "";
        public string DisplayName { get; init; } = "";
    }

    public static class LocalizationUI
    {
        /// <summary>
        /// Each key equals its property name, and DisplayName is the fallback text.
        /// </summary>
        public static ITranslatable ScorpioPlayer2027_AppName => new Translatable { Key = "ScorpioPlayer2027_AppName", DisplayName = "SCORPIO PLAYER 2027" };
        public static ITranslatable ScorpioPlayer2027_OpenFolder => new Translatable { Key = "ScorpioPlayer2027_OpenFolder", DisplayName = "Open folder" };
        public static ITranslatable ScorpioPlayer2027_EmptyHint => new Translatable { Key = "ScorpioPlayer2027_EmptyHint", DisplayName = "Open a folder to see your videos" };
        public static ITranslatable ScorpioPlayer2027_NoVideos => new Translatable { Key = "ScorpioPlayer2027_NoVideos", DisplayName = "No videos in this folder" };
        public static ITranslatable ScorpioPlayer2027_CannotPlay => new Translatable { Key = "ScorpioPlayer2027_CannotPlay", DisplayName = "This file can't be played yet" };
        public static ITranslatable ScorpioPlayer2027_Ready => new Translatable { Key = "ScorpioPlayer2027_Ready", DisplayName = "Ready — the shell boots the engines on launch" };
        public static ITranslatable ScorpioPlayer2027_AudioTrack => new Translatable { Key = "ScorpioPlayer2027_AudioTrack", DisplayName = "Audio track" };
        public static ITranslatable ScorpioPlayer2027_SubtitleTrack => new Translatable { Key = "ScorpioPlayer2027_SubtitleTrack", DisplayName = "Subtitles" };
        public static ITranslatable ScorpioPlayer2027_Chapters => new Translatable { Key = "ScorpioPlayer2027_Chapters", DisplayName = "Chapters" };
        public static ITranslatable ScorpioPlayer2027_SubtitlesOff => new Translatable { Key = "ScorpioPlayer2027_SubtitlesOff", DisplayName = "Off" };
        public static ITranslatable ScorpioPlayer2027_MediaFoundation => new Translatable { Key = "ScorpioPlayer2027_MediaFoundation", DisplayName = "Windows Media Foundation (fallback)" };
        public static ITranslatable ScorpioPlayer2027_EngineLabel => new Translatable { Key = "ScorpioPlayer2027_EngineLabel", DisplayName = "FFmpeg engine" };
        /// <summary>
        /// Must list every property above. The string overload of Translate scans this sequence, so
        /// a property left out gets no default when it is looked up by key alone. Each enumeration
        /// allocates new objects.
        /// </summary>
        public static IEnumerable<ITranslatable> GetAllTranslatables()
        {
            yield return ScorpioPlayer2027_AppName;
            yield return ScorpioPlayer2027_OpenFolder;
            yield return ScorpioPlayer2027_EmptyHint;
            yield return ScorpioPlayer2027_NoVideos;
            yield return ScorpioPlayer2027_CannotPlay;
            yield return ScorpioPlayer2027_Ready;
            yield return ScorpioPlayer2027_AudioTrack;
            yield return ScorpioPlayer2027_SubtitleTrack;
            yield return ScorpioPlayer2027_Chapters;
            yield return ScorpioPlayer2027_SubtitlesOff;
            yield return ScorpioPlayer2027_MediaFoundation;
            yield return ScorpioPlayer2027_EngineLabel;
        }
    }
}
