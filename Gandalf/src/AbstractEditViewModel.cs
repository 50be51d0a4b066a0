/*
 * Gives edit view models a working copy of a model so edits can be kept or thrown away. The
 * original is copied through a JSON round trip into Model, and all edits go to that copy.
 * SaveChanges writes the copy's JSON onto the original instance, and Rollback makes a fresh copy
 * and refreshes every binding. The parameterless constructor leaves both models null until
 * SetModelOnMvxStart is called.
 */
using MvvmCross.Core.ViewModels;
using Newtonsoft.Json;
using System;

namespace Gandalf
{
    public abstract class AbstractEditViewModel<T> : MvxViewModel where T:class
    {
        private T model;
        private T originalModel;

        protected AbstractEditViewModel(T model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            this.originalModel = model;
            CloneOriginal(model);
        }

        protected AbstractEditViewModel()
        {
        }

        protected T Model
        {
            get { return model; }
        }

        protected T OriginalModel
        {
            get { return originalModel; }
        }

        public void SetModelOnMvxStart(T model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            this.originalModel = model;
            CloneOriginal(model);
        }

        public virtual void SaveChanges() 
        {
            // Copy the edited model's values onto the original model.
            var json = JsonConvert.SerializeObject(model);
            // PopulateObject changes the original instance in place, so other holders of that
            // reference see the saved values; only JSON-serialized members are copied.
            JsonConvert.PopulateObject(json, originalModel);
        }

        public void Rollback() 
        {
            CloneOriginal(originalModel);
            this.RaiseAllPropertiesChanged();
        }

        private void CloneOriginal(T original) 
        {
            var json = JsonConvert.SerializeObject(original);
            this.model = JsonConvert.DeserializeObject(json, typeof(T)) as T;
        }
    }
}
