/*
 * Overwrites one field of one object while the tweak is enabled and puts the saved value back when
 * it is disabled. A Harmony field reference, built once in the constructor, does the reads and
 * writes. The target object can be given later through SetInstance, and patching waits until one
 * is set.
 */
using System.Reflection;
using HarmonyLib;
using System;

namespace LLBT.Tweaks {
    public class FieldTweak<TClass, TField> : TweakBase where TClass : class {
        protected readonly AccessTools.FieldRef<TClass, TField> fieldRef;
        protected readonly TField newValue;
        protected TField initialValue;
        protected TClass instance;

        /// <summary>
        /// The ID comes from the field name alone: a field named speed gives "FieldPatch_speed",
        /// and the field name is also the display name.
        /// </summary>
        public static FieldTweak<_TClass, _TField> Create<_TClass, _TField>(FieldInfo _fieldInfo, _TField _newValue) where _TClass : class {
            var _tweakID = "FieldPatch_" + _fieldInfo.Name;
            var _patchName = _fieldInfo.Name;
            return new FieldTweak<_TClass, _TField>(_tweakID, _patchName, _fieldInfo, _newValue);
        }
        /// <summary>
        /// Same as the other overload, but binds the target object right away.
        /// </summary>
        public static FieldTweak<_TClass, _TField> Create<_TClass, _TField>(FieldInfo _fieldInfo, _TField _newValue, _TClass _instance) where _TClass : class {
            var _tweakID = "FieldPatch_" + _fieldInfo.Name;
            var _patchName = _fieldInfo.Name;
            return new FieldTweak<_TClass, _TField>(_tweakID, _patchName, _fieldInfo, _newValue, _instance);
        }

        public FieldTweak(string _patchID, string _patchName, FieldInfo _fieldInfo, TField _newValue, TClass _instance = null) : base(_patchID, _patchName) {
            fieldRef = AccessTools.FieldRefAccess<TClass, TField>(_fieldInfo);
            newValue = _newValue;
            instance = _instance;
        }

        /// <summary>
        /// If the instance changes while enabled, the next unpatch writes the saved value into the
        /// new object.
        /// </summary>
        public void SetInstance(TClass _instance) {
            instance = _instance;
        }

        public TField GetFieldValue() {
            return fieldRef(instance);
        }

        /// <summary>
        /// Nothing happens until an instance is set. Exceptions are swallowed.
        /// </summary>
        protected override void DoPatch() {
            if (!IsEnabled && instance != null) {
                try {
                    // In both skipped cases IsEnabled stays false, so ShouldPatch remains true and
                    // a later Enable or Reload tries again. The value restored on unpatch is
                    // whatever the field held just before this write.
                    initialValue = fieldRef(instance);
                    fieldRef(instance) = newValue;
                    IsEnabled = true;
                }
                catch (Exception) { }
            }
        }

        protected override void DoUnpatch() {
            if (IsEnabled) {
                // Only a successful DoPatch sets IsEnabled, so this write-back never runs without
                // a saved initialValue.
                fieldRef(instance) = initialValue;
                IsEnabled = false;
            }
        }
    }
}
