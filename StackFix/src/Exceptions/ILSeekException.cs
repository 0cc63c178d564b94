/*
 * Thrown when an expected IL instruction pattern cannot be found.
 */
using System;

namespace StackFix.Exceptions {
  internal class ILSeekException : Exception {
    public ILSeekException(String message) : base(message) {
    }
  }
}
