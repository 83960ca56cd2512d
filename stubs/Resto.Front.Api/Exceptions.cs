// Stand-in for the iikoFront API (Resto.Front.Api): the exceptions the front throws.
using System;

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Guid id, Type type)
            : base($"{type.Name} with id {id} is not found.")
        {
            Id = id;
        }

        public Guid Id { get; }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(Guid id, Type type)
            : base($"{type.Name} with id {id} is in use by another operation.")
        {
            Id = id;
        }

        public Guid Id { get; }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(Guid id, Type type)
            : base($"{type.Name} with id {id} was modified since the version given.")
        {
            Id = id;
        }

        public Guid Id { get; }
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message)
            : base(message)
        {
        }
    }
}
