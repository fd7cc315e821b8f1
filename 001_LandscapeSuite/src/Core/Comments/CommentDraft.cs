using System.Collections.Generic;

namespace LandscapeSuite.Core.Comments
{
    /// <summary>
    /// What is on the Comments window while somebody is writing one.
    /// </summary>
    public sealed class CommentDraft
    {
        public readonly List<CommentSpot> Spots = new List<CommentSpot>();
        public readonly List<byte[]> Pictures = new List<byte[]>();
        public readonly List<string> Pointing = new List<string>();
        public readonly List<byte[]> Photos = new List<byte[]>();
        public string Words = "", For = "", ForName = "Anyone";
        public string From = "me", Reply = "";
        public bool BeforeIssue;
        public string Row = "", RowIn = "";

        /// <summary>The comment, as the first line of its own log.</summary>
        public CommentLine ToLine()
        {
            CommentLine l = CommentStore.NewLine("snap");
            l.Words = Words ?? ""; l.For = For ?? "";
            // With no For the comment is printed as for Anyone, whatever ForName holds.
            l.ForName = string.IsNullOrEmpty(For) ? "Anyone" : ForName;
            l.From = From ?? "me";
            // Reply is kept only for a comment from the client and cleared otherwise.
            l.Reply = From == "client" ? (Reply ?? "") : "";
            l.BeforeIssue = BeforeIssue;
            l.Spots.AddRange(Spots);
            l.Row = Row ?? ""; l.RowIn = RowIn ?? "";
            return l;
        }

        /// <summary>A draft kept waiting for later.</summary>
        public static CommentDraft Waiting;
    }
}
