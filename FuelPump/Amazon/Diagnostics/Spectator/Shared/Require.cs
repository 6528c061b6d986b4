/*
 * Argument guards that return silently when a check passes and otherwise throw ArgumentException,
 * or ArgumentNullException for IsNotNull, with the given parameter name.
 */
using System;
using System.Runtime.CompilerServices;

namespace Amazon.Diagnostics.Spectator.Shared {
    internal static class Require
    {
        public static void AreEqual<T>(T target, T expected, string paramName, string message = null,
            [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "") {
            // The default message embeds expected through its ToString.
            message = message ?? $"{paramName} should be equal to {expected}";

            // Equals is called on expected, so a null expected throws NullReferenceException
            // rather than ArgumentException.
            if (!expected.Equals(target)) {
                throw new ArgumentException(message, paramName);
            }
        }

        public static void AreNotEqual<T>(T target, T expected, string paramName, string message = null,
            [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            message = message ?? $"{paramName} should not be equal to {expected}";
            // Inverse of AreEqual: throws when the values match, using the same Equals call on
            // expected.
            if (expected.Equals(target))
            {
                throw new ArgumentException(message, paramName);
            }
        }

        public static void IsAssignableFrom(object target, Type type, string paramName, string message = null,
            [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            message = message ?? $"{paramName} is not of type {type.Name}";
            // Passes when target's runtime type equals, derives from or implements type. A null
            // target throws NullReferenceException at GetType.
            if (!type.IsAssignableFrom(target.GetType()))
            {
                throw new ArgumentException(message, paramName);
            }
        }

        public static void IsNotNull(object target, string paramName,
            [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            if (target == null) {
                throw new ArgumentNullException(paramName);
            }
        }

        public static void IsNotNullOrEmpty(string target, string paramName,
            [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            var message = string.Format("{0} should be a non empty string", paramName);
            // Null and the empty string both fail.
            if (string.IsNullOrEmpty(target)) {
                throw new ArgumentException(message, paramName);
            }
        }

        public static void IsNullOrWhiteSpace(string target, string paramName,
            [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string filePath = "")
        {
            var message = $"{paramName} should be a non empty string";
            // Throws for a null, empty or whitespace-only target; any other text passes.
            if (string.IsNullOrWhiteSpace(target))
            {
                throw new ArgumentException(message, paramName);
            }
        }

    }
}
