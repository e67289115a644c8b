// Stand-in for Squared.Util.Bind's BoundMember (reads a field or property of one object).
using System;
using System.Reflection;

namespace Squared.Util.Bind {
    public class BoundMember {
        readonly object Target;
        readonly MemberInfo Member;

        BoundMember (object target, MemberInfo member) {
            Target = target;
            Member = member;
        }

        public static BoundMember New (object target, MemberInfo member) {
            if (!(member is FieldInfo) && !(member is PropertyInfo))
                throw new ArgumentException("Only fields and properties can be bound", "member");
            return new BoundMember(target, member);
        }

        public object Value {
            get {
                var f = Member as FieldInfo;
                return (f != null) ? f.GetValue(Target) : ((PropertyInfo)Member).GetValue(Target, null);
            }
        }
    }
}
