/*
 * XML-serializable containers: each maps repeated THParticleSpawner or THParticleObjectData
 * elements onto a list, and the empty public constructors let XmlSerializer create them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelveRex
{
    public class THParticleSettings
    {
        [XmlElement("THParticleSpawner")]
        public List<THParticleSpawnerData> mParticleSpawners;

        public THParticleSettings()
        {
        }
    }

    public class THParticleObjectSettings
    {
        [XmlElement("THParticleObjectData")]
        public List<THParticleObjectData> mParticleObjects;

        public THParticleObjectSettings()
        {
        }
    }
}
