/*
 * Pairs a uniform name with a callback that is invoked afresh on each GetValue, boxing the result;
 * Id stays null until assigned.
 */
using System;

namespace ShaderViewer
{
    public class Uniform<T> : IUniform
    {
        public int? Id { get; set; }
        public string Name { get { return name; } }

        private string name;
        private Func<T> func;

        public Uniform(string name, Func<T> func)
        {
            this.name = name;
            this.func = func;
        }

        public object GetValue()
        {
            return func.Invoke();
        }
    }
}
