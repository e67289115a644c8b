/*
 * Defines tunable physics factors for surfaces and fluids and a registry that finds a material by
 * name. The static constructor reflects over the public static material fields, stamps each with
 * its field name and stores it in a dictionary. Get looks names up there and falls back to Stone
 * for null or unknown names.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Squared.Util;
using System.Reflection;

namespace Labyrinth {
    public class SurfaceMaterial {
        public string Name;

        /// <summary>
        /// Factors default to 1 and Drag to 0, so a new material changes only the values it sets.
        /// </summary>
        public float FluidFriction = 1.0f,
            KineticFriction = 1.0f,
            Traction = 1.0f,
            Drag = 0.0f,
            MaximumHorizontalVelocity = 1.0f,
            MaximumJumpVelocity = 1.0f,
            MaximumFallVelocity = 1.0f;
        public bool PreventCling = false,
            PreventRebound = false;
    }

    /// <summary>
    /// Adds flow forces on top of the surface factors.
    /// </summary>
    public class FluidMaterial : SurfaceMaterial {
        public float HorizontalFlowForce = 0.5f,
            VerticalFlowForce = 0.2f;
    }

    public static class SurfaceMaterials {
        /// <summary>
        /// C# runs the static field initializers before this body, so every material field is
        /// already set when read here.
        /// </summary>
        static SurfaceMaterials () {
            _Dict = new Dictionary<string, SurfaceMaterial>();
            var materialType = typeof(SurfaceMaterial);

            foreach (FieldInfo field in typeof(SurfaceMaterials).GetFields()) {
                // Keeps only fields holding materials: Stone, Ice, Air and Water, since
                // FluidMaterial derives from SurfaceMaterial.
                if (!materialType.IsAssignableFrom(field.FieldType))
                    continue;

                var materialObject = field.GetValue(null) as SurfaceMaterial;
                materialObject.Name = field.Name;
                _Dict.Add(field.Name, materialObject);
            }
        }

        /// <summary>
        /// Lookups are case-sensitive: "Ice" finds Ice, while "ice" or null returns Stone.
        /// </summary>
        public static SurfaceMaterial Get (string p) {
            SurfaceMaterial result = null;

            if (p != null)
                _Dict.TryGetValue(p, out result);

            if (result == null)
                return SurfaceMaterials.Stone;
            else
                return result;
        }

        public static SurfaceMaterial
            Stone = new SurfaceMaterial {
                KineticFriction = 0.6f,
                FluidFriction = 0.95f
            },
            Ice = new SurfaceMaterial {
                KineticFriction = 0.05f,
                FluidFriction = 0.95f,
                Traction = 0.33f
            },
            Air = new SurfaceMaterial {
                KineticFriction = 0.1f,
                FluidFriction = 0.5f,
                Traction = 0.75f,
                Drag = 0.1f
            };

        public static FluidMaterial
            Water = new FluidMaterial {
                KineticFriction = 0.15f,
                FluidFriction = 0.8f,
                Traction = 0.9f,
                MaximumHorizontalVelocity = 0.65f,
                MaximumJumpVelocity = 0.95f,
                MaximumFallVelocity = 0.5f
            };

        private static Dictionary<string, SurfaceMaterial> _Dict;
    }
}
