/*
 * Describes the services that ReflectionHelper reads with XmlSerializer from
 * ServiceDefinitions.xml, under a Services root. Properties marked XmlAttribute come from
 * attributes and the rest from child elements. An absent bool attribute reads as false. Each list
 * starts empty, so a missing element leaves it empty rather than null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Milerel.DataServices.Common.ServiceInfoDefinition
{
    /// <summary>
    /// Metadata of one data service, as ServiceDefinitions.xml in bin describes it
    /// </summary>
    public class ServiceInformation
    {
        /// <summary>Service file name, eg customer.svc</summary>
        [XmlAttribute] public string Name { get; set; }
        /// <summary>
        /// ReflectionHelper.ServiceInformation returns the first service whose Namespace equals its
        /// argument exactly, and throws when none matches.
        /// </summary>
        [XmlAttribute] public string Namespace { get; set; }
        public List<Entity> Entities { get; set; } = new List<Entity>();
        public List<Association> Associations { get; set; } = new List<Association>();
        public List<ServiceOperation> ServiceOperations { get; set; } = new List<ServiceOperation>();
    }

    public class Entity
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string EntitySetName { get; set; }
        [XmlAttribute] public bool IsAuthenticationRequired { get; set; }
        public List<NavigationProperty> NavigationProperties { get; set; } = new List<NavigationProperty>();
    }

    public class NavigationProperty
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string AssociationName { get; set; }
    }

    public class Association
    {
        [XmlAttribute] public string Name { get; set; }
        public AssociationEnd Dependent { get; set; }
    }

    public class AssociationEnd
    {
        /// <summary>Name of the entity at this end</summary>
        [XmlAttribute] public string Name { get; set; }
    }

    public class ServiceOperation
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public bool IsAuthenticationRequired { get; set; }
    }
}
