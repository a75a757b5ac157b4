<?xml version="1.0"?>
<!-- Turns a reference page into <topic><id>...</id></topic>, taking the id from the id attribute
     of its xanx root. A page without one still gives a bare <topic/>, which the library rejects. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <topic>
      <xsl:for-each select="xanx/@id">
        <id><xsl:value-of select="."/></id>
      </xsl:for-each>
    </topic>
  </xsl:template>
</xsl:stylesheet>
