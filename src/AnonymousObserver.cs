/*
 * Wraps one callback as an IObserver<T> so streams can be subscribed with a delegate; completion
 * and errors are ignored, and a null callback is rejected.
 */
using System;

namespace Resto.Front.Api.RennoZa
{
    internal sealed class AnonymousObserver<T> : IObserver<T>
    {
        private readonly Action<T> onNext;

        public AnonymousObserver(Action<T> onNext)
        {
            this.onNext = onNext ?? throw new ArgumentNullException(nameof(onNext));
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(T value)
        {
            onNext(value);
        }
    }
}
