/*
 * Holds a method to call later without keeping its target alive. For an instance method it keeps
 * only a weak reference to the target; for a static method it keeps the declaring type. GetMethod
 * rebuilds a delegate of the stored action type by method name on every call, and HasBeenCollected
 * reports when an instance target is gone.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows;

namespace Shell.Technical_Services.Messaging
{
    [ExcludeFromCodeCoverage]
    public class WeakAction
    {
        readonly WeakReference _target;
        readonly Type _ownerType;
        readonly Type _actionType;
        readonly string _methodName;

        public WeakAction(
            object target,
            Type actionType,
            MethodBase mi)
        {
            // A null target marks a static method, so the declaring type is kept instead of a weak
            // reference.
            if (target == null)
            {
                _ownerType = mi.DeclaringType;
            }
            else
            {
                _target = new WeakReference(target);
            }

            _methodName = mi.Name;
            _actionType = actionType;
        }

        public Type ActionType
        {
            get
            {
                return _actionType;
            }
        }

        public bool HasBeenCollected
        {
            get
            {
                // A static method never counts as collected; an instance method counts once its
                // weak reference is dead.
                return _ownerType == null
                                       && (_target == null
                                           || !_target.IsAlive);
            }
        }

        public Delegate GetMethod()
        {
            if (_ownerType != null)
            {
                return Delegate.CreateDelegate(
                    _actionType,
                    _ownerType,
                    _methodName);
            }

            if (_target != null
                 && _target.IsAlive)
            {
                // Target is read into a local because the object can be collected between the
                // IsAlive check and its use; a null here means it was.
                var target = _target.Target;
                if (target != null)
                {
                    return Delegate.CreateDelegate(
                        _actionType,
                        target,
                        _methodName);
                }
            }

            // Reached once an instance target has been collected, so callers get null rather than
            // a delegate.
            return null;
        }
    }
}
