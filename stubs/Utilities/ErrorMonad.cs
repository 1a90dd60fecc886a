// Replacement for the unavailable Utilities library: the error monad operations and continuation helpers.
using System;

namespace Utilities
{
    public static class ErrorMonad
    {
        public static IErrorMonad<T> Unit<T>(T value)
        {
            return new ErrorValue<T>(value, null);
        }

        public static IErrorMonad<T> Error<T>(Exception error)
        {
            return new ErrorValue<T>(default, error ?? throw new ArgumentNullException(nameof(error)));
        }

        public static IErrorMonad<T> Try<T>(Func<T> run)
        {
            try
            {
                return Unit(run());
            }
            catch (Exception e)
            {
                return Error<T>(e);
            }
        }

        public static IErrorMonad<Void> VoidValue()
        {
            return Unit(Void.Instance);
        }

        public static IErrorMonad<L> ToError<L>(this IUnion<L, Exception> union)
        {
            return union as IErrorMonad<L> ?? (union.HasValue ? Unit(union.Left) : Error<L>(union.Right));
        }

        public static IMaybe<L> ToMaybe<L, R>(this IUnion<L, R> union)
        {
            return union.HasValue ? Maybe.Just(union.Left) : Maybe.Nothing<L>();
        }

        public static IErrorMonad<T> Or<T>(this IErrorMonad<T> monad, Func<Exception, IErrorMonad<T>> handler)
        {
            return monad.HasValue ? monad : handler(monad.Error);
        }

        public static IErrorMonad<U> Select<T, U>(this IErrorMonad<T> monad, Func<T, U> selector)
        {
            return monad.HasValue ? Unit(selector(monad.Value)) : Error<U>(monad.Error);
        }

        public static R Read<T, R>(this IErrorMonad<T> monad, Func<T, R> onValue, Func<Exception, R> onError)
        {
            return monad.HasValue ? onValue(monad.Value) : onError(monad.Error);
        }

        public static IErrorMonad<U> Cast<U>(this IErrorMonad monad)
        {
            return monad.HasValue ? Unit((U)monad.Value) : Error<U>(monad.Error);
        }
    }

    public static class Continuation
    {
        /// <summary>Turns a plain value callback into an error monad callback; a throw reports the error.</summary>
        public static Action<Action<IErrorMonad<T>>> Try<T>(Action<Action<T>> run)
        {
            return receive =>
            {
                var done = false;
                try
                {
                    run(value =>
                    {
                        done = true;
                        receive(ErrorMonad.Unit(value));
                    });
                }
                catch (Exception e) when (!done)
                {
                    receive(ErrorMonad.Error<T>(e));
                }
            };
        }

        /// <summary>Reports the given value when the run signals completion; a throw reports the error.</summary>
        public static Action<Action<IErrorMonad<T>>> Try<T>(Action<Action> run, T value)
        {
            return receive =>
            {
                var done = false;
                try
                {
                    run(() =>
                    {
                        done = true;
                        receive(ErrorMonad.Unit(value));
                    });
                }
                catch (Exception e) when (!done)
                {
                    receive(ErrorMonad.Error<T>(e));
                }
            };
        }
    }
}
