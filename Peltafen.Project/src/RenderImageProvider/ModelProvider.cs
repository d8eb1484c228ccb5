/*
 * Resolves block models by name from a stack of data packs, flattening each model with its parent
 * chain into a single Model that is cached per name. GetModel adds the "minecraft" namespace to
 * the name, and a concurrent dictionary of Lazy values makes each name build only once.
 * CreateModel looks the name up with later packs taking precedence, fetches the parent recursively
 * through GetModel, and inherits ambient occlusion, textures and elements that the child leaves
 * unset. Texture names are namespaced unless they start with '#'. Tint and full-cube flags are
 * derived from the merged elements, and Dispose releases the pack clones the provider holds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Peltafen.Common;
using Peltafen.Core.Isometric;
using Peltafen.Project.GamePacks.Java.Model;

namespace Peltafen.Project.RenderImageProvider
{
    public class ModelProvider : IModelProvider, IDisposable
    {
        /// <summary>
        /// Kept in the order passed in; GetDataPackModel scans it backwards so the last pack
        /// overrides earlier ones.
        /// </summary>
        private readonly IReadOnlyList<IRef<JavaDataPack>> _datapacks;
        /// <summary>
        /// Keyed by the namespaced name. A null result is cached too, so a name found in no pack is
        /// only searched once.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Model>> _models = new();

        public ModelProvider(params IRef<JavaDataPack>[] datapacks)
        {
            // clone each one so the callers can own and dispose their objects separately.
            var newDatapacks = new List<IRef<JavaDataPack>>();
            newDatapacks.AddRange(datapacks.Select(d => d.Clone()));

            _datapacks = newDatapacks;
        }

        public Model GetModel(string modelName)
        {
            modelName = NamespaceParser.WithDefaultNamespace(modelName, "minecraft");
            // Under contention GetOrAdd may create more than one Lazy, but only the stored one is
            // ever read, so CreateModel runs at most once per name.
            var model = _models.GetOrAdd(modelName, name => new Lazy<Model>(() => CreateModel(name)));

            return model.Value;
        }

        private Model CreateModel(string modelName)
        {
            var dataPackModel = GetDataPackModel(modelName);
            if (dataPackModel == null)
            {
                return null;
            }

            // Going through GetModel means the parent is already merged with its own ancestors and
            // cached, so a long chain is flattened one level at a time.
            var parentModel = dataPackModel.Parent == null ? null : GetModel(dataPackModel.Parent);
            // Elements from the child replace the parent's list wholesale, while textures are
            // merged key by key.
            var result = new Model
            {
                AmbientOcclusion = dataPackModel.AmbientOcclusion ?? parentModel?.AmbientOcclusion,
                Textures = AggregateTextures(dataPackModel.Textures, parentModel?.Textures),
                Elements = GetElements(dataPackModel.Elements) ?? parentModel?.Elements,
            };

            // Computed on the merged result so that inherited elements count.
            result.HasTintIndex = GetModelHasTintIndex(result);
            result.IsFullCube = GetModelIsFullCube(result);

            return result;
        }

        private ModelElement[] GetElements(List<JavaDataPackBlockModelElement> elements)
        {
            if (elements == null || elements.Count == 0)
            {
                return null;
            }

            // One incomplete element discards the whole list, which makes CreateModel fall back to
            // the parent's elements.
            if (elements.Any(e => e.From == null || e.To == null || e.Faces == null))
            {
                return null;
            }

            return elements
                .Select(
                    e =>
                        new ModelElement
                        {
                            From = e.From,
                            To = e.To,
                            Rotation = CreateRotation(e.Rotation),
                            Faces = CreateFaces(e.Faces),
                            ShadeDirectionOverride = e.ShadeDirectionOverride,
                        })
                .ToArray();
        }

        private ModelElementRotation CreateRotation(JavaBlockModelElementRotation rotation)
        {
            if (rotation == null)
            {
                return null;
            }

            return new ModelElementRotation
            {
                Angle = rotation.Angle,
                Axis = CreateAxis(rotation.Axis),
                Origin = rotation.Origin,
                Rescale = rotation.Rescale,
            };
        }

        private static ModelFaces CreateFaces(JavaBlockModelElementFaces value)
        {
            if (value == null)
            {
                return null;
            }

            return new ModelFaces
            {
                Down = CreateFace(value.Down),
                Up = CreateFace(value.Up),
                East = CreateFace(value.East),
                North = CreateFace(value.North),
                South = CreateFace(value.South),
                West = CreateFace(value.West),
            };
        }

        private static ModelFace CreateFace(JavaBlockElementModelFace value)
        {
            if (value == null)
            {
                return null;
            }

            return new ModelFace
            {
                Rotation = value.Rotation,
                Texture = NormalizeTextureName(value.Texture),
                TintIndex = value.TintIndex,
                Uv = value.Uv,
            };
        }

        private static Axis? CreateAxis(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Matching ignores case, and an unrecognised axis becomes null rather than throwing.
            return value.ToLower() switch
            {
                "x" => Axis.X,
                "y" => Axis.Y,
                "z" => Axis.Z,
                _ => null,
            };
        }

        /// <summary>
        /// True as soon as any face of any element carries a tint index.
        /// </summary>
        private bool GetModelHasTintIndex(Model model)
        {
            if (model.Elements != null)
            {
                return model.Elements.Any(
                    e => e.Faces != null
                         && (e.Faces.Down?.TintIndex != null
                             || e.Faces.Up?.TintIndex != null
                             || e.Faces.East?.TintIndex != null
                             || e.Faces.West?.TintIndex != null
                             || e.Faces.North?.TintIndex != null
                             || e.Faces.South?.TintIndex != null));
            }

            return false;
        }

        private bool GetModelIsFullCube(Model model)
        {
            if (model.Elements == null)
            {
                return false;
            }

            // From and To are non-null here because GetElements drops lists with missing bounds.
            // True only if some element spans exactly 0 to 16 on every axis and defines all six
            // faces; the same box with five faces gives false.
            return model.Elements.Any(e => e.From.SequenceEqual(new[] { 0.0, 0.0, 0.0 }) &&
                                           e.To.SequenceEqual(new[] { 16.0, 16.0, 16.0 }) &&
                                           e.Faces != null &&
                                           e.Faces.Down != null &&
                                           e.Faces.Up != null &&
                                           e.Faces.East != null &&
                                           e.Faces.West != null &&
                                           e.Faces.North != null &&
                                           e.Faces.South != null);
        }

        private Dictionary<string, string> AggregateTextures(Dictionary<string, string> textures, Dictionary<string, string> parentTextures)
        {
            if (textures == null && parentTextures == null)
            {
                return null;
            }

            if (textures == null)
            {
                // The parent's dictionary is returned as is, not copied.
                return parentTextures;
            }

            // Copying keeps the parent's cached dictionary unchanged. Child keys overwrite
            // matching parent keys, but a blank child value is skipped, so the parent's value for
            // that key survives.
            var result = new Dictionary<string, string>(parentTextures ?? new Dictionary<string, string>());
            foreach (var kv in textures)
            {
                var value = NormalizeTextureName(kv.Value);
                if (value != null)
                {
                    result[kv.Key] = value;
                }
            }

            return result;
        }

        private static string NormalizeTextureName(string textureName)
        {
            if (string.IsNullOrWhiteSpace(textureName))
            {
                return null;
            }

            // A leading '#' refers to another texture variable, so it is kept verbatim instead of
            // being namespaced.
            if (textureName[0] == '#')
            {
                return textureName;
            }

            return NamespaceParser.WithDefaultNamespace(textureName, "minecraft");
        }

        private JavaDataPackBlockModel GetDataPackModel(string modelName)
        {
            // Reversed so the last pack passed to the constructor wins when several define the
            // same model.
            foreach (var pack in _datapacks.Reverse())
            {
                if (pack.Item.Models.TryGetValue(modelName, out var model))
                {
                    return model;
                }
            }

            return null;
        }

        public void Dispose()
        {
            // Disposes only the clones made in the constructor, and each caller still owns its own
            // reference.
            foreach (var pack in _datapacks)
            {
                pack.Dispose();
            }
        }
    }
}
