using System;
using Bretaheim.Data;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The duty of a person in a settlement.
    /// </summary>
    public enum Duty
    {
        /// <summary>
        /// None is 0, so a default or unset duty reads as None.
        /// </summary>
        None, Messenger, Hide, Recruit, Fight, Leave, Operate, Arrest,
    }

    /// <summary>
    /// A person on the ground in a settlement.
    /// </summary>
    public interface ITalker
    {
        /// <summary>
        /// The lowercase names match Component.gameObject and Component.transform, so a
        /// MonoBehaviour implements these two members without extra code.
        /// </summary>
        UnityEngine.GameObject gameObject { get; }
        UnityEngine.Transform transform { get; }
        Int32 Location { get; }
        /// <summary>
        /// Location and Slot together identify the person.
        /// </summary>
        Int32 Slot { get; }
        TlkScript Script { get; }
        String GetHoverName();
        void EndTalk();
    }
}
