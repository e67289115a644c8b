/*
 * Tunable values: each Constant<T> keeps a default, an optional override and the source line that
 * declared it, and can write an override back into that line. ConstantManager.Initialize scans the
 * calling assembly for static Constant<> fields, names each one "Type.Field" and registers it in
 * Constants. BindConstants copies such static fields by name into the instance fields of an
 * object. Names are set only by Initialize, so it must run before anything looks a constant up by
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;

namespace Labyrinth {
    public static class ConstantManager {
        /// <summary>
        /// Registry of every named constant, keyed by "ShortTypeName.FieldName" and filled by
        /// Initialize.
        /// </summary>
        public static Dictionary<string, INamedConstant> Constants = new Dictionary<string,INamedConstant>();

        /// <summary>
        /// Fills each instance Constant&lt;&gt; field of destination from the static field with the
        /// same name in sourceTypes. Throws InvalidDataException listing every destination field
        /// that no source type declares.
        /// </summary>
        public static void BindConstants (object destination, params Type[] sourceTypes) {
            var constantType = typeof(Constant<>);
            var destinationType = destination.GetType();
            var destinationConstants = new Dictionary<string, FieldInfo>();

            // Pending set: each field is removed once it is bound, so whatever remains at the end
            // is unmatched.
            foreach (var fi in destinationType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)) {
                var name = fi.Name;
                var type = fi.FieldType;

                if (type.IsGenericType && type.GetGenericTypeDefinition() == constantType) {
                    destinationConstants[name] = fi;
                }
            }

            foreach (var sourceType in sourceTypes) {
                foreach (var fi in sourceType.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)) {
                    var name = fi.Name;
                    var type = fi.FieldType;

                    if (type.IsGenericType && type.GetGenericTypeDefinition() == constantType) {
                        FieldInfo destinationField = null;
                        if (destinationConstants.TryGetValue(name, out destinationField)) {
                            // Constant<T> is a class, so this copies a reference and both fields
                            // share one object. An override set through either one shows in both.
                            // When several source types declare a name, the first one wins,
                            // because the name has already been removed. Reflection rejects the
                            // copy if the generic arguments differ.
                            destinationField.SetValue(destination, fi.GetValue(null));
                            destinationConstants.Remove(name);
                        }
                    }
                }
            }

            if (destinationConstants.Count > 0) {
                var keys = String.Join(", ", destinationConstants.Keys.Select(
                    (key) => {
                        return key;
                    }
                ).ToArray());
                var types = String.Join(", ", sourceTypes.Select(
                    (type) => {
                        return type.Name;
                    }
                ).ToArray());
                throw new InvalidDataException(String.Format(
                    "Type(s) {0} do not declare the following constants:\n{1}",
                    types, keys
                ));
            }
        }

        public static void Initialize () {
            var constantType = typeof(Constant<>);
            // Only the assembly that calls Initialize is scanned; constants declared in other
            // assemblies stay unregistered.
            foreach (var type in Assembly.GetCallingAssembly().GetTypes()) {
                var typeName = type.Name;

                FieldInfo[] fields;
                try {
                    // Types whose fields cannot be read are skipped, not treated as errors.
                    fields = type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                } catch {
                    continue;
                }

                foreach (FieldInfo fi in fields) {
                    var fieldName = fi.Name;
                    var fieldType = fi.FieldType;

                    if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == constantType) {
                        // Reading a static field runs the type's static initializer first, so the
                        // constant object exists here unless the field holds null.
                        var value = fi.GetValue(null) as INamedConstant;
                        if (value != null) {
                            value.Name = String.Format("{0}.{1}", typeName, fieldName);
                            // Names use the short type name. Equal type names in different
                            // namespaces share one entry, the later replacing the earlier, and a
                            // second call to Initialize registers the same constants again.
                            Constants[value.Name] = value;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds a struct value that reads as DefaultValue until Value is set, and Reset returns it to
    /// that default.
    /// </summary>
    public class Constant <T> : INamedConstant where T : struct {
        readonly public T DefaultValue;
        /// <summary>
        /// Null means no override. Once set, the override stays set even when it equals the
        /// default.
        /// </summary>
        private T? _CurrentValue; 
        readonly public string SourceFile;
        readonly public int SourceLine;

        public Constant (T defaultValue) {
            // Frame 0 is this constructor and frame 1 the implicit conversion below. So for a
            // field written as "X = 1.0f;", frame 2 is the declaring initializer. A direct "new
            // Constant<T>(...)" records its caller's caller instead. Without debug symbols the
            // file name is null and the line is 0.
            var sf = new StackFrame(2, true);

            SourceFile = sf.GetFileName();
            SourceLine = sf.GetFileLineNumber();

            DefaultValue = defaultValue;
            _CurrentValue = null;
        }

        public T Value {
            get {
                return _CurrentValue.GetValueOrDefault(DefaultValue);
            }
            set {
                _CurrentValue = value;
            }
        }

        object INamedConstant.DefaultValue {
            get {
                return DefaultValue;
            }
        }

        object INamedConstant.Value {
            get {
                return Value;
            }
            set {
                Value = (T)value;
            }
        }

        public Type Type {
            get {
                return typeof(T);
            }
        }

        /// <summary>
        /// False when there is no override, and also when the override equals the default. Save
        /// uses this to skip writing.
        /// </summary>
        public bool Changed {
            get {
                if (_CurrentValue.HasValue == false)
                    return false;

                return Value.Equals(DefaultValue) == false;
            }
        }

        public void Reset () {
            this._CurrentValue = null;
        }

        public void Save () {
            if (!this.Changed)
                return;

            // SourceLine is 1-based, hence the minus one. The whole file is read, one line is
            // rewritten, and the file is written back in UTF-8.
            var oldLines = File.ReadAllLines(SourceFile);
            var oldLine = oldLines[SourceLine - 1];
            var suffix = "";
            if (this.Type == typeof(float))
                suffix = "f";

            // This replaces the first "= ... ;" on the declaration line. For example, "FadeInTime
            // = 1.0f;" with Value 0.5 becomes "FadeInTime = 0.5f;". Float values get the "f"
            // suffix and other types are written bare, as C# spells them in any locale ("0.5",
            // "true").
            oldLines[SourceLine - 1] = Regex.Replace(oldLine, @"=(\w*)([^;]*);", String.Format(CultureInfo.InvariantCulture, @"= {0}{1};", Value, suffix).ToLowerInvariant());
            File.WriteAllLines(SourceFile, oldLines, Encoding.UTF8);
        }

        public string Name { get; set; }

        static public implicit operator T (Constant<T> constant) {
            return constant.Value;
        }

        /// <summary>
        /// This conversion lets fields be declared as "Constant&lt;float&gt; X = 1.0f;", and it
        /// makes the constructor's frame-2 lookup point at that declaration.
        /// </summary>
        static public implicit operator Constant<T> (T constant) {
            return new Constant<T>(constant);
        }
    }
}
