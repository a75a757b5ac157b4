<?xml version="1.0"?>
<!-- Gives the text of the entity-marker elements that the reference pages use, and nothing else. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="mdash">&#8212;</xsl:template>
  <xsl:template match="text()"/>
</xsl:stylesheet>
