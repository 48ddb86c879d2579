/*
 * Represents one notification by its id, content, app name and timestamp, with value equality. Two
 * instances are equal when all four fields match, and GetHashCode combines the same four fields,
 * so equal instances hash alike.
 */
using System;
using System.Collections.Generic;

namespace NotificationViewer.Services
{
    public class NotificationData : IEquatable<NotificationData>
    {
        public string Id { get; init; }
        public string Content { get; init; }
        public string AppName { get; init; }
        public DateTime Timestamp { get; init; }

        public bool Equals(NotificationData? other)
        {
            return other is not null
                && Id == other.Id
                && Content == other.Content
                && AppName == other.AppName
                && Timestamp == other.Timestamp;
        }

        public override bool Equals(object? obj) => Equals(obj as NotificationData);

        public override int GetHashCode() => HashCode.Combine(Id, Content, AppName, Timestamp);

        /// <summary>
        /// Goes through the default comparer, which handles nulls before it calls Equals, so two
        /// null sides are equal and a single null side is not.
        /// </summary>
        public static bool operator ==(NotificationData? left, NotificationData? right) => EqualityComparer<NotificationData>.Default.Equals(left, right);

        public static bool operator !=(NotificationData? left, NotificationData? right) => !(left == right);
    }
}
